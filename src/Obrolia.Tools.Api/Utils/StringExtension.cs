/*
 * Capitalizes the first character and lowercases the rest, so "userName" becomes "Username"; input
 * needs at least one character.
 */
namespace Obrolia.Tools.Api;

public static class StringExtension
{
    public static string ToCamelCase(this string input)
    {
        return input.Substring(0, 1).ToUpper() + input.Substring(1, input.Length - 1).ToLower();
    }
}
