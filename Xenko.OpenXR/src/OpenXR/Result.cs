namespace Xenko.OpenXR
{
    /// <summary>
    /// XrResult: zero and above are successes, negative values are errors, with the registry's
    /// numbers.
    /// </summary>
    public enum Result : int
    {
        Success = 0,
    }
}
