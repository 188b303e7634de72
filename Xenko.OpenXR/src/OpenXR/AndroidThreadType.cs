/*
 * Android thread roles for OpenXR, as native values starting at one.
 */
using Xenko.Core.Mathematics;

namespace Xenko.OpenXR;

public enum AndroidThreadType
{
    ApplicationMain = 1,
    ApplicationWorker = 2,
    RendererMain = 3,
    RendererWorker = 4,
}
