/*
 * Marks exported types that the plug-in container creates eagerly, during Build.
 */
namespace Plugin.Sdk.Attributes {
    public class PrecreationAttribute : System.Attribute { }
}
