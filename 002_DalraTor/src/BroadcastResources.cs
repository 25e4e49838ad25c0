/*
 * Loads BroadcastTheme.xaml from this assembly's component resources and answers key lookups from
 * one lazily created dictionary that every Get call shares.
 */
using System.Windows;

namespace DalraTor;

internal static class BroadcastResources
{
    private static readonly Lazy<ResourceDictionary> Theme = new(Create);

    public static ResourceDictionary Create() => new()
    {
        Source = new Uri(
            $"/{typeof(BroadcastResources).Assembly.GetName().Name};component/BroadcastTheme.xaml",
            UriKind.Relative)
    };

    public static object Get(object key) => Theme.Value[key];
}
