/*
 * Builds the mod's visuals: one material on the unlit transparent shader that shows the given
 * texture, and named quads that share TozoMod.Material, sized 1 for the pedestal and 0.5 for the
 * held view.
 */
using UnityEngine;

namespace TozoDestructo
{
    internal static class Visuals
    {
        private const float PedestalSize = 1f;
        private const float HeldSize = 0.5f;

        public static Material CreateMaterial(Texture2D texture)
        {
            return new Material(Shader.Find("Unlit/Transparent")) { name = "Tozo", mainTexture = texture };
        }

        public static GameObject CreateQuad(Transform parent, float size, string name)
        {
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = name;
            quad.transform.SetParent(parent, false);
            quad.transform.localScale = new Vector3(size, size, 1f);
            // TozoMod.Material must already hold the result of CreateMaterial, or the quad gets no
            // material.
            quad.GetComponent<Renderer>().sharedMaterial = TozoMod.Material;
            return quad;
        }

        public static GameObject CreatePedestalTemplate(Transform parent)
        {
            return CreateQuad(parent, PedestalSize, "TozoPedestal");
        }

        public static GameObject CreateHeldTemplate(Transform parent)
        {
            return CreateQuad(parent, HeldSize, "TozoHeld");
        }
    }
}
