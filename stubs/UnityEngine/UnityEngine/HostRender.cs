// Stand-in for Unity (not Unity's API): the render part's hooks in the host's frame. Animators advance their states;
// after LateUpdate each enabled camera raises RenderPipelineManager's begin/endCameraRendering.
namespace UnityEngine
{
    public static partial class Host
    {
        static partial void AnimationStep(float deltaTime)
        {
            Animator[] animators;
            lock (Animator.all)
            {
                Animator.all.RemoveAll(a => a == null);
                animators = Animator.all.ToArray();
            }
            foreach (var animator in animators)
            {
                if (animator == null || !animator.isActiveAndEnabled) continue;
                float dt = animator.updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledDeltaTime : deltaTime;
                try { animator.Step(dt); }
                catch (System.Exception e) { Debug.LogException(e, animator); }
            }
        }

        static partial void CameraRendering()
        {
            foreach (var camera in Camera.allCameras) Rendering.RenderPipelineManager.RenderCamera(camera);
        }
    }
}
