using LorveDor.Installer.Controls;
using SkiaSharp;
using Xunit;

namespace LorveDor.Installer.Tests;

public class LottieAnimationTests
{
    [Fact]
    public void A_document_is_parsed_and_drawn_by_skottie()
    {
        // 60 frames at 30 fps give the 2 second Duration; w and h give Size. An empty layer list
        // must still parse and render.
        using var animation = new LottieAnimation
        {
            Source = """{"v":"5.7.4","fr":30,"ip":0,"op":60,"w":100,"h":50,"layers":[]}""",
        };
        using var bitmap = new SKBitmap(100, 50);
        using var canvas = new SKCanvas(bitmap);

        animation.Seek(0.5);
        animation.Render(canvas, new SKRect(0, 0, 100, 50));

        Assert.True(animation.IsValid);
        Assert.Equal(TimeSpan.FromSeconds(2), animation.Duration);
        Assert.Equal(30, animation.Fps);
        Assert.Equal(new SKSize(100, 50), animation.Size);
    }

    [Theory]
    [InlineData("""{"v":"5.7.4","fr":30""")]
    [InlineData("not an animation")]
    public void Invalid_json_leaves_the_animation_invalid(string source)
    {
        using var animation = new LottieAnimation { Source = source };

        Assert.False(animation.IsValid);
        Assert.Equal(TimeSpan.Zero, animation.Duration);
    }
}
