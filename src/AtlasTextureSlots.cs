using System;
using System.Collections.Generic;

/// <summary>Pure helper for swapping atlas textures on a material's named texture slots.
/// The texture type is generic so it is testable without engine objects.</summary>
internal static class AtlasTextureSlots
{
    /// <summary>For each property name, if the current texture is <paramref name="original"/>,
    /// replace it with <paramref name="replacement"/>. Returns the number of slots rebound.</summary>
    internal static int Rebind<T>(IEnumerable<string> properties,
        Func<string, T> get, T original, T replacement, Action<string, T> set) where T : class
    {
        int rebound = 0;
        foreach (string prop in properties)
        {
            // Uses T's default equality, so a null original also matches empty slots; slots
            // holding any other texture are left unchanged.
            if (EqualityComparer<T>.Default.Equals(get(prop), original))
            {
                set(prop, replacement);
                rebound++;
            }
        }
        // Zero when no names are given or no slot matched.
        return rebound;
    }
}
