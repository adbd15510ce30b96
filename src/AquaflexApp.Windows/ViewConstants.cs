/*
 * Holds shared colour hex strings and the embedded resource name of the Aquaflex logo image.
 */
namespace Velsavel.Products.AquaflexApp.Windows
{
    public class ViewConstants
    {
        public const string ColourNavMenuBackground = "#e0dcdc";
        public const string ColourNavSubMenuBackground = "#353535";

        public const string IconAquaflexLogoResource = @"Xamarin.Velsavel.Images.logo.png";
    }
}
