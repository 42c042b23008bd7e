using System;
using Pelvitor.Plugin;

namespace pelvitor.ospray
{
	// =====================================================================================
	#region Meshoptimization
	class TriangleData {
		public GeVec3f V1;
		public GeVec3f V2;
		public GeVec3f V3;
		public int SourceIndex;
		public int Hash;
		
		public TriangleData(GeVec3f pV1, GeVec3f pV2, GeVec3f pV3, int pSourceIndex) {
			V1 = pV1; V2 = pV2; V3 = pV3;
			SourceIndex = pSourceIndex;
			
			GeVec3f swap;
			// Sorts the three vertices in ascending order with at most three compare-and-swaps,
			// for example (c, a, b) becomes (a, b, c).
			if (V2.CompareTo(V3) > 0) {
				swap = V2; V2 = V3; V3 = swap;
			}
			if (V1.CompareTo(V2) > 0) {
				swap = V1; V1 = V2; V2 = swap;
				if (V2.CompareTo(V3) > 0) {
					swap = V2; V2 = V3; V3 = swap;
				}
			}
			
			// Hash code is same for permutations, rotations and mirrored triangles!
			Hash = V1.GetHashCode();
			Hash = V2.GetHashCode() + Hash * 31;
			Hash = V3.GetHashCode() + Hash * 31;			
		}
		
		public int CompareTo(TriangleData pT) {
			// Hash is compared first only as a cheap ordering key; equal hashes fall through to a
			// full vertex comparison, so collisions never merge different triangles.
			if (Hash != pT.Hash) {
				// Triangle data with hash code less than parameter hash code is smaller and vice versa.
				return Hash < pT.Hash ? -1 : 1;
			}
			// Consider all vertices
			int comp = V1.CompareTo(pT.V1);
			if (comp != 0) {
				return comp;
			}
			comp = V2.CompareTo(pT.V2);
			if (comp != 0) {
				return comp;
			}
			return V3.CompareTo(pT.V3);
		}
	}
	
	// ======================================================================================
	/// <summary>
	/// Class for sorting and compare triangle indices based on triangle data.
	/// This allows us to sort triangles and merged vertices according on their coordinates without re-ordering
	/// vertex coordinates and continuing re-allocation of new memory.
	/// </summary>
	class TriangleDataComparer : System.Collections.Generic.IComparer<int> {
		public System.Collections.Generic.List<TriangleData> mTriangles;
		/// <summary>
		/// x and y are indices into mTriangles, so an index array can be sorted by triangle
		/// contents without moving the triangle data.
		/// </summary>
		public virtual int Compare(int x, int y) {
			return mTriangles[x].CompareTo(mTriangles[y]);
		}
		
		public TriangleDataComparer(System.Collections.Generic.List<TriangleData> pTriangles) {
			mTriangles = pTriangles;
		}
	}
	#endregion
	
	// ======================================================================================
	#region VertexDataMerge
	class VertexData {
		public GeVec3f Vertex;
		public GeVec3f Normal;
		public GeVec2f TexCoord;
		public uint SourceIndex;
		public uint NewIndex;
		public int Hash;
		
		public int CompareTo(VertexData pV) {
			// Ordering by hash first keeps identical vertices next to each other; the following
			// field comparisons keep the order exact when hashes collide.
			if (Hash != pV.Hash) {
				// Vertex data with hash code less than parameter hash code is smaller and vice versa.
				return Hash < pV.Hash ? -1 : 1;
			}
			// Vertex data  used for sorting
			int comp = Vertex.CompareTo(pV.Vertex);
			if (comp != 0) {
				return comp;
			}
			comp = Normal.CompareTo(pV.Normal);
			if (comp != 0) {
				return comp;
			}
			return TexCoord.CompareTo(pV.TexCoord);
		}
		
		/// <summary>
		/// Updates the vertex data hash value.
		/// </summary>
		public void UpdateHash() {
			// Must be called after Vertex, Normal or TexCoord change, because CompareTo relies on
			// Hash matching those fields.
			Hash = Vertex.GetHashCode();
			Hash = Normal.GetHashCode() + Hash * 31;
			Hash = TexCoord.GetHashCode() + Hash * 31;
		}
	}  // class VertexData
	
	// ======================================================================================
	/// <summary>
	/// Vertex data comparer used for sorting and merging.
	/// </summary>
	class VertexDataComparer : System.Collections.Generic.IComparer<VertexData> {
		public virtual int Compare(VertexData x, VertexData y) {
			return x.CompareTo(y);
		}
	}  // VertexDataComparer
	
	// ======================================================================================
	/// <summary>
	/// Vertex data comparer sorting vertices according to their original indices.
	/// </summary>
	class VertexDataOrgOrderComparer : System.Collections.Generic.IComparer<VertexData> {
		public virtual int Compare(VertexData x, VertexData y) {
			// Restores the original vertex order after merging; equal SourceIndex values count as
			// the same position.
			if (x.SourceIndex == y.SourceIndex) {
				return 0;
			}
			return x.SourceIndex < y.SourceIndex ? -1 : 1;
		}
	}  // VertexDataOrgOrderComparer
	#endregion
}
