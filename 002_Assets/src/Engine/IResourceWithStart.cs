using System;


namespace VRSketch4
{
    /* A resource (ScriptableObject) that SceneLoader starts once all resources are loaded. */
    public interface IResourceWithStart
    {
        void Start();
    }
}
