namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Lets the compiler emit init-only setters on this framework, which lacks the type.
    /// </summary>
    internal static class IsExternalInit
    {
    }
}
