// Stand-in for the maker's shared-definitions library, which can't be had here.
// It holds only what Common.LoggerRegistryPath calls: the registry root of the shared components.
namespace SYNEVELCommon
{
    public class SYNEVELCommonDefs
    {
        public static string GetSharedComponentsRegistryRoot()
        {
            return @"SOFTWARE\SharedComponents";
        }
    }
}
