namespace LorveDor.Installer.Pixels
{
    public interface IPixelService
    {
        /// <summary>
        /// Sends the pixel; never throws.
        /// </summary>
        Task SendPixelAsync(Pixel pixel);
    }
}
