/*
 * Turns a triangle-list mesh, where every three consecutive vertices form one triangle, into an
 * indexed mesh with shared vertices. GetOptimizedMesh runs two passes in order:
 * RemoveDuplicateTriangles keeps one copy of each equal triangle, then GetIndexedMesh gives each
 * distinct vertex one slot and writes one index per input vertex. Normals and texture coordinates
 * travel with their vertices when the input has them and stay null otherwise. Input that is
 * missing or too small yields null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Pelvitor.Plugin;

namespace pelvitor.ospray
{
    class MeshOptimizer
    {
        public IndexedMesh GetOptimizedMesh(Mesh pMesh)
        {
            if (pMesh == null || pMesh.Vertices == null || pMesh.Vertices.Length < 3)
                return null;

            var deDupedMesh = RemoveDuplicateTriangles(pMesh);
            var im = GetIndexedMesh(deDupedMesh);

            var vertices = im.Vertices;
            // A degenerate input, such as one triangle whose three corners are identical,
            // collapses to one vertex here and is rejected.
            if (vertices == null || vertices.Length < 3)
                return null; // invalid data

            var indices = im.Indices;
            if (indices != null && indices.Length < 3)
                return null; // invalid data

            return im;
        }


        /// <summary>
        /// Among triangles that compare equal, the copy appearing first in the input is kept.
        /// Output triangles follow the sorted order, not the input order.
        /// </summary>
        private Mesh RemoveDuplicateTriangles(Mesh pMesh)
        {
            int vertCount = pMesh.Vertices.Length;
            // A single triangle cannot hold duplicates, so the input mesh itself is returned, not
            // a copy.
            if (vertCount <= 3)
                return pMesh;

            // Copy the triangles to an easier-to-handle structure
            int triCount = vertCount / 3;
            // triangles keeps input order, so triangles[j] is triangle j; only the position array
            // indices is sorted, and the pass below reads triangles through it.
            var triangles = new List<TriangleData>(triCount);
            var indices = new int[triCount];
            {
                // Collect triangle data
                for (int i = 0, j = 0; i < vertCount; i += 3, ++j)
                {
                    var v = pMesh.Vertices;
                    // SourceIndex is i, the position of the triangle's first vertex, which the
                    // copy pass below uses as its first corner.
                    var tri = new TriangleData(v[i], v[i + 1], v[i + 1 + 1], i);
                    triangles.Add(tri);
                    indices[j] = j;
                }

                // Sort the triangle indices
                System.Array.Sort(indices, new TriangleDataComparer(triangles));
            }
            // Now remove adjacent duplicates. This keeps the triangle with the lowest source index.
            var uniqueTris = new List<TriangleData>(indices.Length);
            {
                var current = triangles[indices[0]];
                uniqueTris.Add(current);
                for (int i = 1; i < indices.Length; ++i)
                {
                    // Example: if equal triangles sort as SourceIndex 9 then 0, 9 is added first
                    // and then replaced by 0; a third copy at 6 is compared with 0 and dropped.
                    var next = triangles[indices[i]];
                    // If next differs from current, it becomes the new current triangle. Otherwise
                    // we accept the triangle with the lowest sourceIndex.
                    if (current.CompareTo(next) == 0)
                    {
                        // Equal triangles can sit in any order after sorting, so the kept entry is
                        // swapped for the one with the smaller source index, which later duplicates
                        // are then compared with.
                        if (current.SourceIndex > next.SourceIndex)
                            uniqueTris[uniqueTris.Count - 1] = current = next;
                    }
                    else
                    {
                        current = next;
                        uniqueTris.Add(next);
                    }
                }
            }
            var newMesh = new Mesh();
            GeVec3f[] vertices;
            GeVec3f[] normals = null;
            GeVec2f[] texCoords = null;
            {
                // Three slots per kept triangle; a missing normal or texture stream in the input
                // stays null in the result.
                vertices = new GeVec3f[uniqueTris.Count * 3];
                newMesh.Vertices = vertices;

                if (pMesh.Normals != null)
                {
                    normals = new GeVec3f[uniqueTris.Count * 3];
                    newMesh.Normals = normals;
                }

                if (pMesh.TexCoords != null)
                {
                    texCoords = new GeVec2f[uniqueTris.Count * 3];
                    newMesh.TexCoords = texCoords;
                }

                // dstVert points at the last corner of the current output triangle, so the second
                // triangle writes slots 3, 4 and 5.
                int dstVert = 2;
                foreach (var tridata in uniqueTris)
                {
                    int v0 = tridata.SourceIndex;
                    int v1 = v0 + 1;
                    int v2 = v0 + 2;

                    vertices[dstVert - 2] = pMesh.Vertices[v0];
                    vertices[dstVert - 1] = pMesh.Vertices[v1];
                    vertices[dstVert] = pMesh.Vertices[v2];

                    var origNormals = pMesh.Normals;
                    if (origNormals != null)
                    {
                        normals[dstVert - 2] = origNormals[v0];
                        normals[dstVert - 1] = origNormals[v1];
                        normals[dstVert] = origNormals[v2];
                    }

                    var origTexCoords= pMesh.TexCoords;
                    if (origTexCoords != null)
                    {
                        texCoords[dstVert - 2] = origTexCoords[v0];
                        texCoords[dstVert - 1] = origTexCoords[v1];
                        texCoords[dstVert] = origTexCoords[v2];
                    }

                    dstVert += 3;
                }
            }

            return newMesh;
        }

        /// <summary>
        /// Indices has one entry per input vertex, in input order, giving the slot of that vertex;
        /// vertices that compare equal share a slot.
        /// </summary>
        private IndexedMesh GetIndexedMesh(Mesh pMesh)
        {
            int vertCount = pMesh.Vertices.Length;
            var indexedVertsForSorting = new VertexData[vertCount];

            // Set up a IndexedVertex helper array.
            {
                for (int i = 0; i < vertCount; ++i)
                {
                    var iv = new VertexData();
                    iv.SourceIndex = Convert.ToUInt32(i);
                    iv.Vertex = pMesh.Vertices[i];

                    // The zero defaults only fill the helper entries; they never reach the result,
                    // whose normal and texture arrays stay null when the input lacks them.
                    if (pMesh.Normals != null)
                        iv.Normal = pMesh.Normals[i];
                    else
                        iv.Normal = new GeVec3f(0, 0, 0); // Set to default.

                    if (pMesh.TexCoords != null)
                        iv.TexCoord = pMesh.TexCoords[i];
                    else
                        iv.TexCoord = new GeVec2f(0, 0); // Set to default.

                    iv.UpdateHash();

                    indexedVertsForSorting[i] = iv;
                }
            }

            // Sort the vertices so that identical vertices are adjacent.
            System.Array.Sort(indexedVertsForSorting, new VertexDataComparer());

            // Generate the new vertices. Vertices with the same stats will share the same slot.
            var indexedMesh = new IndexedMesh();
            // Sized for the case of no shared vertices, then trimmed to the used count after the
            // loop.
            GeVec3f[] vertices = new GeVec3f[vertCount];
            indexedMesh.Vertices = vertices;
            {
                if (pMesh.Normals != null)
                    indexedMesh.Normals = new GeVec3f[vertCount];
                if (pMesh.TexCoords != null)
                    indexedMesh.TexCoords = new GeVec2f[vertCount];

                var last = indexedVertsForSorting[0];
                uint dest = last.NewIndex = 0;
                vertices[0] = indexedVertsForSorting[0].Vertex;
                if (indexedMesh.Normals != null)
                    indexedMesh.Normals[0] = indexedVertsForSorting[0].Normal;
                if (indexedMesh.TexCoords != null)
                    indexedMesh.TexCoords[0] = indexedVertsForSorting[0].TexCoord;

                for (int i = 1; i < vertCount; ++i)
                {
                    var v = indexedVertsForSorting[i];
                    // Because equal vertices are adjacent after the sort, comparing with the first
                    // vertex of the current run finds each new distinct vertex.
                    if (v.CompareTo(last) != 0)
                    {
                        last = v;
                        ++dest;

                        vertices[dest] = v.Vertex;
                        if(indexedMesh.Normals != null)
                            indexedMesh.Normals[dest] = v.Normal;
                        if( indexedMesh.TexCoords != null)
                            indexedMesh.TexCoords[dest] = v.TexCoord;
                    }
                    // Every entry records its slot, duplicate or not; the index pass reads
                    // NewIndex back from the array, so this relies on v referring to the array's
                    // own entry.
                    v.NewIndex = dest;
                }

                // Example: two triangles sharing an edge give 6 input vertices but 4 distinct
                // ones, so dest ends at 3 and the arrays shrink to 4 entries.
                int newVertCount = Convert.ToInt32(dest + 1);
                Array.Resize(ref indexedMesh.Vertices, newVertCount);
                if (indexedMesh.Normals != null)
                    Array.Resize(ref indexedMesh.Normals, newVertCount);
                if (indexedMesh.TexCoords != null)
                    Array.Resize(ref indexedMesh.TexCoords, newVertCount);
            }

            // Resort the vertex data by source index so that we can create an index buffer appropriate for the original mesh.
            System.Array.Sort(indexedVertsForSorting, new VertexDataOrgOrderComparer());
            // Back in source order, entry i is input vertex i; the example above gives 6 indices,
            // each between 0 and 3.
            var indices = new uint[vertCount];
            {
                for (int i = 0; i < vertCount; ++i)
                    indices[i] = indexedVertsForSorting[i].NewIndex;
            }
            indexedMesh.Indices = indices;

            return indexedMesh;
        }


        /// <summary>
        /// Normals and TexCoords are either null or indexed like Vertices.
        /// </summary>
        public class Mesh
        {
            public GeVec3f[] Vertices;
            public GeVec3f[] Normals;
            public GeVec2f[] TexCoords;

            [return: MarshalAs(UnmanagedType.U1)]
            public override bool Equals(System.Object pOther)
            {
                var other = pOther as Mesh;
                if (other == null) return false;
                if ((object)this == pOther) return true; // Short circuit if this and pOther is the same
                // Only geMesh is compared: meshes with the same geMesh are equal whatever their
                // arrays hold, and two meshes that both have a null geMesh are equal too.
                return (object)this.geMesh == (object)other.geMesh; // Compare by mesh pointer
            }

            /// <summary>
            /// Hashes the geMesh reference that Equals compares, so equal meshes hash alike.
            /// </summary>
            public override int GetHashCode()
            {
                int hash = 0;
                if (geMesh != null)
                    hash = geMesh.GetHashCode();
                return hash;
            }

            public GeMesh geMesh;
        }

        /// <summary>
        /// Indices holds three entries per triangle, each pointing into Vertices; Normals and
        /// TexCoords are null or as long as Vertices.
        /// </summary>
        public class IndexedMesh
        {
            public GeVec3f[] Vertices;
            public GeVec3f[] Normals;
            public GeVec2f[] TexCoords;
            public uint[] Indices;
        }
    }
}
