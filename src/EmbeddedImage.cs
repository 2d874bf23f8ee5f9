using System.Reflection;

namespace MauiApp1
{
    /// <summary>
    /// {local:EmbeddedImage ResourceName=aa.png}: the image embedded as MauiApp1.Res.aa.png.
    /// </summary>
    [ContentProperty(nameof(ResourceName))]
    public class EmbeddedImage : IMarkupExtension<ImageSource>
    {
        public string ResourceName { get; set; } = string.Empty;

        /// <summary>
        /// The name is appended as is, so a resource in a subfolder needs its dotted path:
        /// icons.aa.png gives MauiApp1.Res.icons.aa.png.
        /// </summary>
        public ImageSource ProvideValue(IServiceProvider serviceProvider) =>
            ImageSource.FromResource("MauiApp1.Res." + ResourceName, typeof(EmbeddedImage).GetTypeInfo().Assembly);

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
    }
}
