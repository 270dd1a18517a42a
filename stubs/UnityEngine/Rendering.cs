// Stand-in for the engine's scriptable render pipeline hooks (UnityEngine.Rendering). The stand-in
// renders with the built-in pipeline, so beginCameraRendering is never raised.
using System;

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

#pragma warning disable CS0067
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
    }
}
