/*
 * Looks up a shader's first property whose flags include a given flag, returning either its name
 * ID, or -1 when none match, or its name, or null when none match.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace RalvoNo.Rendering
{
    public static class ShaderExtensions
    {
        public static int GetFirstPropertyNameIdByAttribute(this Shader @this, ShaderPropertyFlags attributeFlag)
        {
            for (int i = 0, count = @this.GetPropertyCount(); i < count; i++)
            {
                // HasFlag with ShaderPropertyFlags.None is true for any property, so passing None
                // returns property 0 whenever the shader has any properties.
                if (@this.GetPropertyFlags(i).HasFlag(attributeFlag))
                {
                    return @this.GetPropertyNameId(i);
                }
            }
            return -1;
        }

        public static string GetFirstPropertyNameByAttribute(this Shader @this, ShaderPropertyFlags attributeFlag)
        {
            for (int i = 0, count = @this.GetPropertyCount(); i < count; i++)
            {
                if (@this.GetPropertyFlags(i).HasFlag(attributeFlag))
                {
                    return @this.GetPropertyName(i);
                }
            }
            return null;
        }
    }
}
