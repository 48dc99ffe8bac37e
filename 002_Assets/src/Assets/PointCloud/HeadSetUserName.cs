/*
 * Shows a user name label on this object's renderer. On first use it creates a dialog, its own
 * RenderTexture and an unlit material showing that texture. Later calls change only the text and
 * icons and schedule a new render, and they do nothing when text and flags are unchanged.
 * OnDestroy releases all three objects.
 */
using BaroqueUI;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4{

public class HeadSetUserName : MonoBehaviour
{
    public BaroqueUI.Dialog dialogPrefab;
    public RenderTexture renderTexturePrefab;
    public Shader unlitUserNameShader;

    private string current_text = "";
    private int current_flags = 0;

    private BaroqueUI.Dialog username_dialog;
    private Text username_text;
    private GameObject micro_on, micro_off;

    private Material username_material;
    private RenderTexture username_rendertexture;

    public void SetUserName(String username, int flags=0)
    {
        // Because the initial state is "" and 0, a first call with an empty name and no flags
        // creates nothing.
        if (username == current_text && flags == current_flags)
            return;  // already the same

        if (username_dialog == null)
        {
            username_dialog = Instantiate(dialogPrefab);
            username_text = username_dialog.GetComponentInChildren<Text>();
            micro_on = username_dialog.transform.Find("Micro On").gameObject;
            micro_off = username_dialog.transform.Find("Micro Off").gameObject;

            username_rendertexture = new RenderTexture(renderTexturePrefab);
            username_dialog.renderTexture = username_rendertexture;

            username_material = new Material(unlitUserNameShader);
            username_material.mainTexture = username_rendertexture;
            this.GetComponent<Renderer>().sharedMaterial = username_material;
            this.gameObject.SetActive(true);
        }

        username_text.text = current_text = username;
        current_flags = flags;
        // Only the low two bits select the icon: 2 shows microphone on, 3 shows microphone off, 0
        // and 1 show neither. Example: flags 6 gives 2.
        flags &= 3;
        micro_on.SetActive(flags == 2);
        micro_off.SetActive(flags == 3);
        username_dialog.ScheduleRendering();
    }

    void OnDestroy()
    {
        if (username_dialog != null)
        {
            username_material.DestroyMaterial();
            username_rendertexture.DestroyTexture();
            username_dialog.gameObject.DestroyGameObject();
            username_dialog = null;
        }
    }
}
}
