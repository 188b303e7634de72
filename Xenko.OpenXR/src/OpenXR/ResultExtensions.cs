using System;

namespace Xenko.OpenXR
{
    public static class ResultExtensions
    {
        /// <summary>
        /// Any non-negative code counts as success, including qualified successes above Success.
        /// </summary>
        public static bool Succeeded(this Result result) => result >= Result.Success;

        public static bool Failed(this Result result) => result < Result.Success;

        /// <summary>
        /// Raises OpenXRException for an error; successes pass.
        /// </summary>
        public static void CheckError(this Result result)
        {
            if (result.Failed())
                throw new OpenXRException(result);
        }
    }

    /// <summary>
    /// Utility class for OpenXR exceptions
    /// </summary>
    public class OpenXRException : Exception
    {
        /// <summary>
        /// The message is the enum member name, or the number if the code is not a named member.
        /// </summary>
        public OpenXRException(Result result)
            : base(result.ToString())
        {
        }
    }
}
