/*
 * Shows a country flag in a WPF Image by cropping one fixed-size tile from an embedded sprite
 * sheet, which is loaded once on first use. If the code is rejected or the sheet is missing, the
 * image is collapsed instead.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace GuardDesk
{
    static class CountryFlag
    {
        const int TileWidth = 48;
        const int TileHeight = 36;
        static readonly Lazy<BitmapSource> Atlas = new Lazy<BitmapSource>(LoadAtlas);

        static BitmapSource LoadAtlas()
        {
            using (var stream = typeof(CountryFlag).Assembly.GetManifestResourceStream("GuardDesk.CountryFlags.png"))
            {
                if (stream == null) return null;
                var source = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                // Freezing the sheet lets it be shared from any thread.
                source.Freeze();
                return source;
            }
        }

        internal static void SetSource(System.Windows.Controls.Image target, string code)
        {
            var visibleCode = (code ?? "").ToUpperInvariant();
            // Tag remembers the last code applied, so a repeated call with the same code skips the
            // cropping.
            if (Equals(target.Tag, visibleCode)) return;
            target.Tag = visibleCode;
            if (!NetworkAudit.IsCountryCode(visibleCode) || Atlas.Value == null)
            {
                target.Source = null;
                target.Visibility = Visibility.Collapsed;
                return;
            }
            // The first letter picks the row and the second letter the column: for "CB", x = 1 ×
            // 48 = 48 and y = 2 × 36 = 72.
            var tile = new Int32Rect((visibleCode[1] - 'A') * TileWidth, (visibleCode[0] - 'A') * TileHeight, TileWidth, TileHeight);
            var cropped = new CroppedBitmap(Atlas.Value, tile);
            cropped.Freeze();
            target.Source = cropped;
            target.Visibility = Visibility.Visible;
        }
    }
}
