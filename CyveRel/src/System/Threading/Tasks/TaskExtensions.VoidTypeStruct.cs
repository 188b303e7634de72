namespace System.Threading.Tasks
{
    public static partial class TaskExtensions
    {
        /// <summary>
        /// The result type of a promise that carries no value.
        /// </summary>
        private struct VoidTypeStruct
        {
        }
    }
}
