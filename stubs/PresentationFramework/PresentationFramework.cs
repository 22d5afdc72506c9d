// Stands in for WPF's PresentationFramework under Mono: the VS SDK's ThreadHelper reads
// Application.Current, and its resource lookups read ThemeInfoAttribute. No WPF application runs here.
using System.Windows.Threading;

namespace System.Windows
{
    public class Application : DispatcherObject
    {
        public static Application Current => null;
    }

    public enum ResourceDictionaryLocation { None, SourceAssembly, ExternalAssembly }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ThemeInfoAttribute : Attribute
    {
        public ThemeInfoAttribute(ResourceDictionaryLocation themeDictionaryLocation, ResourceDictionaryLocation genericDictionaryLocation)
        {
            ThemeDictionaryLocation = themeDictionaryLocation;
            GenericDictionaryLocation = genericDictionaryLocation;
        }
        public ResourceDictionaryLocation ThemeDictionaryLocation { get; }
        public ResourceDictionaryLocation GenericDictionaryLocation { get; }
    }
}
