/*
 * Checks the plug-in's wrappers around native objects: the pixel order and format of image
 * wrappers, their equality and double release, camera copying, SVG output of vector images, and
 * release of native objects on Dispose. Each test builds its own native objects, so no test
 * depends on another's state.
 */
using System;
using System.Drawing;
using System.IO;
using Pelvitor.Plugin;
using pelvitor.plugin;
using Xunit;

public unsafe class BridgeTests
{
    [Fact]
    public void ToBitmapFlipsRowsAndReadsRgba()
    {
        // Stored bottom-up: the first row in memory is the picture's bottom row.
        osg.Image* image = osg.Image.FromBitmap(new Bitmap(1, 2));
        // Fills the 1x2 image's eight bytes with 1 to 8: bytes 1 to 4 are the pixel first in
        // memory and bytes 5 to 8 the second.
        for (int i = 0; i < 8; i++)
            image->data[i] = (byte)(i + 1);
        Bitmap bitmap = new ImageImpl(ImageHolder.Wrap(image)).ToBitmap();
        // Bitmap row 1 is the bottom row, so it gets the first four bytes read as R=1, G=2, B=3
        // with alpha 4; an unflipped copy would put them in row 0.
        Assert.Equal(Color.FromArgb(4, 1, 2, 3).ToArgb(), bitmap.GetPixel(0, 1).ToArgb());
        Assert.Equal(Color.FromArgb(8, 5, 6, 7).ToArgb(), bitmap.GetPixel(0, 0).ToArgb());
    }

    [Fact]
    public void LuminanceAlphaIs32BitsAndHasNoBitmap()
    {
        osg.Image* image = osg.Image.FromBitmap(new Bitmap(1, 1));
        // Sets format 6410 at 16 bits per pixel, the luminance-alpha case the test is named for;
        // the wrapper must still report 32 bits and refuse ToBitmap.
        image->pixelFormat = 6410;
        image->bitsPerPixel = 16;
        ImageImpl impl = new ImageImpl(ImageHolder.Wrap(image));
        Assert.Equal(32, impl.BitsPerPixel);
        // Assert.Throws matches the exact type, so ToBitmap must throw a plain Exception, not a
        // subclass.
        Assert.Throws<Exception>(() => impl.ToBitmap());
    }

    [Fact]
    public void ImagesAreEqualByNativeImage()
    {
        osg.Image* image = osg.Image.FromBitmap(new Bitmap(2, 2));
        // a and b wrap one native pointer; other wraps a separate image of the same size, so
        // equality and the hash must come from the pointer, not from size or pixels.
        ImageImpl a = new ImageImpl(ImageHolder.Wrap(image)), b = new ImageImpl(ImageHolder.Wrap(image));
        ImageImpl other = new ImageImpl(ImageHolder.Wrap(osg.Image.FromBitmap(new Bitmap(2, 2))));
        Assert.True(a.Equals(b));
        Assert.Equal(a.GetHashCode(), b.GetHashCode());
        Assert.False(a.Equals(other));
        // Releasing one wrapper, even twice, leaves the other's image alive.
        a.Dispose();
        // A second Dispose on the same wrapper must neither throw nor release anything more.
        a.Dispose();
        Assert.Equal(2, b.Width);
    }

    [Fact]
    public void CameraCopiesEveryParameter()
    {
        FakeCamera source = new FakeCamera { Projection = CameraProjection.Orthographic, Fov = 40, YMag = 3,
            DofEnabled = true, DofDistance = 7, DofAperture = 0.5, Eye = new GeVec3d(1, 2, 3) };
        Camera camera = new Camera();
        camera.CopyFrom(source);
        // Boxed values are compared, so the expected numbers are written as doubles; a boxed int
        // 40 would not equal the double 40.0.
        Assert.Equal(new object[] { CameraProjection.Orthographic, 40.0, 3.0, true, 7.0, 0.5 },
            new object[] { camera.Projection, camera.Fov, camera.YMag, camera.DofEnabled, camera.DofDistance, camera.DofAperture });
        GeVec3d eye, target, up;
        camera.GetLookAt(out eye, out target, out up);
        Assert.Equal(new GeVec3d(1, 2, 3), eye);
        // Up is not set above, so this checks that FakeCamera's default up vector comes through
        // the copy too.
        Assert.Equal(source.Up, up);
        camera.Dispose();
    }

    [Theory]
    [InlineData(false, "stroke=\"#FF0000\" stroke-width=\"2\"")]
    [InlineData(true, "stroke=\"#0000FF\" stroke-width=\"0.5\"")]
    public void SvgTakesLineOrOverrideStyle(bool pOverride, string pStyle)
    {
        VectorRep rep = new VectorRep();
        rep.lines.Add(new VectorRep.Line { x1 = 1, y1 = 2, x2 = 3.5, y2 = 4, color = Color.Red, width = 2 });
        // With pOverride false the line keeps its own red and width 2; with true the defaults,
        // blue and 0.5, take its place, giving the two expected style strings.
        VectorImageImpl image = new VectorImageImpl(rep, 10, 20) { DefaultLineColor = Color.Blue, DefaultLineWidth = 0.5,
            OverrideLineColor = pOverride, OverrideLineWidth = pOverride };
        // GetTempFileName creates an empty file, which Save then writes over.
        string path = Path.GetTempFileName();
        image.Save(path, VectorImageFormat.Svg);
        string svg = File.ReadAllText(path);
        File.Delete(path);
        // The SVG size comes from the constructor's 10 and 20, not from the lines.
        Assert.Contains("width=\"10\" height=\"20\"", svg);
        Assert.Contains("<line x1=\"1\" y1=\"2\" x2=\"3.5\" y2=\"4\" " + pStyle + "/>", svg);
    }

    [Fact]
    public void FailedSaveDeletesItsFile()
    {
        VectorImageImpl image = new VectorImageImpl(new VectorRep(), 10, 10);
        // Saving after Dispose must throw; the fresh Guid name keeps a file left by any earlier
        // run from hiding a leftover one.
        image.Dispose();
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".svg");
        Assert.Throws<InvalidOperationException>(() => image.Save(path, VectorImageFormat.Svg));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void DisposeReleasesNativeObjects()
    {
        // Both objects expose a Released flag, which the wrappers' Dispose must set.
        Ren.RenderStyleImpl style = new Ren.RenderStyleImpl();
        Execution.EventInfo info = new Execution.EventInfo();
        new RenderStyle(style).Dispose();
        new EntityEventInfoImpl(info).Dispose();
        Assert.True(style.Released);
        Assert.True(info.Released);
    }
}
