/*
 * Drives a popup dialog that records, plays back and erases the audio clip of one text note, whose
 * id is cached from dpy at Start. Playback begins with a play request; the reply arrives through
 * RecDataCommand as a header (note id, date, format, page count) followed by data pages handed to
 * an AudioClipReader. While playing, a per-frame coroutine moves the scrollbar and requests pages
 * ahead of the reader. Recording uses an AudioClipWriter and, on a successful stop, sends
 * operations marking the note as recorded. The Mode set through SetButtonsActive decides which
 * buttons work and when the coroutines stop.
 */
using UnityEngine;
using UnityEngine.UI;
using BaroqueUI;
using System.Collections;
using System.Collections.Generic;
using System;

namespace VRSketch4.Dialog
{

public class AudioDlgPlayer : MonoBehaviour {
	// Use this for initialization
	void Start () {
		// dpy has to be assigned before Start; without it the dialog removes itself.
		if (dpy == null) {
			gameObject.DestroyGameObject();
		}
		else {
			// Kept separately so later reloads can tell whether dpy still refers to the same note.
			text_entity_id = dpy.entity_id;
			waveIconRtr = waveIconImage.rectTransform;

			SetButtonsActive(Mode.Nothing);
			TextNotes.text_notes_updated += TextNotesUpdated;
			// A note that already has sound starts playing as soon as its first header arrives.
			auto_start = dpy.has_sound;
			ReloadDpy();
		
			scrollbar.onPointerUp += ScrollbarClicked;
		}
	}

    void ReloadDpy()
    {
        // Only a matching note that reports sound asks for its clip; the answer comes back through
        // RecDataCommand.
        if (dpy != null && dpy.entity_id == text_entity_id && dpy.has_sound) {
            var ops = new List<object>();
            ops.Add(new KAudioSubcmdPlay { text_id = text_entity_id });
            SceneLoader.Get<NetworkConn>().ExecuteOperations(ops, true);
        }
        else
            MakeEmpty();
    }
    /// <summary>
    /// Resets to no clip; because the reader is destroyed, data pages arriving afterwards are
    /// dropped until ClickPlay creates a new one.
    /// </summary>
    void MakeEmpty() {
        num_pages = 0;
        SetButtonsActive(Mode.Empty);
        if (clip_reader != null) clip_reader.gameObject.DestroyGameObject();
        clip_reader = null;
    }

    public void RecDataCommand(QCommand command) {
        // Two or more values mean a header laid out as text id, date, format, page count; anything
        // else is a data page.
        if (command.v != null && command.v.Length >= 2) {   // header
            int text_id = (int)command.v[0];
            if (text_id != text_entity_id) {
                MakeEmpty();
                return;
            }
            // Same date, format 1 and page count means the loaded clip is current, so nothing is
            // reset.
            if (command.v.Length >= 4 && command.v[1] == text_date &&
                command.v[2] == 1 &&     // format
                (int)command.v[3] == num_pages)
                return;
            
            MakeEmpty();

            // A header with only two or three values just resets and stores the date, leaving the
            // dialog Empty.
            if (command.v.Length >= 4) {
                if (command.v[2] != 1) {
                    NetworkConn.SetErrorTextOnController("bad\nformat");
                    return;
                }
                num_pages = (int)command.v[3];

                // ClickPause with a positive page count leaves the clip ReadyToPlay; with zero
                // pages it falls back to Empty.
                if (auto_start)
                    ClickPlay();
                else
                    ClickPause();
            }
            
            text_date = command.v[1];
            // Cleared so that later headers for this note never start playback on their own.
            auto_start = false;
        }
        else {
            // download data
            if (clip_reader != null)
                clip_reader.AddPage(command.id, command._rawdata);
        }
    }

    void SetButtonsActive(Mode mode) {
        current_mode = mode;
        SetButtonActive(playButton, mode == Mode.ReadyToPlay);
        SetButtonActive(pauseButton, mode == Mode.Playing);
        // Recording stays disabled while AutoClose is on.
        SetButtonActive(recButton, mode != Mode.Nothing && mode != Mode.Playing && !AutoClose);

        string icon_text, hint;
        bool scrollbar_interactable = false;
        switch (mode) {
        case Mode.Recording:
            icon_text = "■";                 // black square (stop)
            hint = "stop recording";
            waveIconImage.color = waveIconRecord;
            break;

        case Mode.ReadyToPlay:
            icon_text = "<size=40>✖</size>";   // ballot x (erase)
            hint = "erase recording";
            waveIconImage.color = waveIconReady;
            scrollbar_interactable = true;
            break;

        case Mode.Playing:
            icon_text = "<size=40>✖</size>";   // ballot x
            hint = "";
            waveIconImage.color = waveIconPlay;
            scrollbar_interactable = true;
            break;

        default:   // Nothing, Empty
            icon_text = "●";                  // black circle (record)
            hint = "record";
            waveIconImage.color = waveIconDisabled;
            scrollbar.value = 0;
            break;
        }
        scrollbar.interactable = scrollbar_interactable;
        scrollbar.gameObject.SetActive(mode != Mode.Recording);
        recordingText.gameObject.SetActive(mode == Mode.Recording);

        // Both of the record button's first two children carry the icon text.
        for (int i = 0; i < 2; ++i)
            recButton.transform.GetChild(i).GetComponent<Text>().text = icon_text;
        recButton.GetComponent<HintInPopupDialog>().hint = hint;

        // Every mode change discards the writer, which is why ClickRec creates it only after
        // switching to Recording.
        if (clip_writer != null) clip_writer.gameObject.DestroyGameObject();
        clip_writer = null;

        // Full height by default; Playing and Recording set it to 0 right after this call.
        SetWaveIconAmplitude(1f);
    }
    void SetButtonActive(Button btn, bool active) {
        btn.interactable = active;
        // The second child is shown only while the button is enabled.
        btn.transform.GetChild(1).gameObject.SetActive(active);
    }
    public void ClickPlay() {
        if (num_pages <= 0) {
            MakeEmpty();
            return;
        }
        SetButtonsActive(Mode.Playing);
        SetWaveIconAmplitude(0f);

        // The reader is reused across pause and resume; only MakeEmpty and ClickRec destroy it.
        if (clip_reader == null) {
            var go = new GameObject("clip reader");
            go.transform.parent = transform;
            go.transform.localPosition = Vector3.zero;
            clip_reader = go.AddComponent<AudioClipReader>();
        }

        // look at our download pointer
        var download_page = (int)(scrollbar.value * num_pages);
        if (download_page >= num_pages) {
            scrollbar.value = 0f;
            download_page = 0;
        }

        clip_reader.StartPlaying(download_page, num_pages);
        StartCoroutine(_AudioWavePlaying(download_page));
    }

    /// <summary>
    /// Returns true after informing the user when the voice network is active, so the caller does
    /// not start recording.
    /// </summary>
    bool PreventRecordingIfDSoundRunningToo() {
        if (VRSketchCloud.DSoundNetwork.dsoundnetwork_active) {
            SceneLoader.Get<NetworkConn>().ShowMessageBox("Cannot record sound", true, "Recording while also sending your voice to connected people: this is not supported yet");
            return true;
        }
        return false;
    }

    public void ClickRec() {
        // Every branch drops the reader; in Nothing and Playing modes that is all this method
        // does.
        if (clip_reader != null)
            clip_reader.gameObject.DestroyGameObject();
        clip_reader = null;

        switch (current_mode) {
        case Mode.Empty:
            {
                if (PreventRecordingIfDSoundRunningToo())
                    return;
                
                // Switching mode before creating the writer matters, since SetButtonsActive
                // destroys any existing writer.
                SetButtonsActive(Mode.Recording);
                SetWaveIconAmplitude(0f);

                var go = new GameObject("clip recording");
                go.transform.parent = transform;
                go.transform.localPosition = Vector3.zero;
                clip_writer = go.AddComponent<AudioClipWriter>();
                StartCoroutine(_AudioWaveRecording());

                break;
            }

        case Mode.Recording:
            {
                // stop recording
                if (clip_writer != null && clip_writer.StopWriting()) {
                    var operations = new List<object>();
                    operations.Add(new T_Text.KMoveText {
                        id = text_entity_id,
                        record = 1,
                        text = "enter text..." });
                    operations.Add(ToolBase.FindTool<T_Text>().apply_record_set);
                    ExecuteOp.ExecuteOperations(operations, ExecuteOp.BlinkSelected.Ignore, null);
                }
                SetButtonsActive(Mode.Nothing);
                // auto_start is off, so the reload fetches the new header without playing it.
                auto_start = false;
                ReloadDpy();
                break;
            }

        case Mode.ReadyToPlay:
            {
                // erase
                var operations = new List<object>();
                operations.Add(new T_Text.KMoveText {
                    id = text_entity_id,
                    record = -1,
                    text = "enter text..." });
                operations.Add(ToolBase.FindTool<T_Text>().apply_record_erase);
                ExecuteOp.ExecuteOperations(operations, ExecuteOp.BlinkSelected.Ignore, null);
                // Clearing the flag locally keeps the reload in MakeEmpty's callers from asking
                // for the erased clip.
                if (dpy != null && dpy.entity_id == text_entity_id)
                    dpy.has_sound = false;
                MakeEmpty();
                break;
            }
        }
    }

    /// <summary>
    /// True while any controller is pressing something inside this dialog's canvas.
    /// </summary>
    bool AnyCtrlPressed() {
        var pdc = GetComponentInChildren<PopupDialogCanvas>();
        bool any = false;
        foreach (Controller c in Baroque.GetControllers())
            any |= pdc.CurrentlyPressing(c) != null;
        return any;
    }


    IEnumerator _AudioWavePlaying(int download_page) {
        while (current_mode == Mode.Playing && clip_reader != null) {
            SetWaveIconAmplitude(clip_reader.Amplitude);

            // While a controller is pressed the scrollbar and downloads are left alone so a drag
            // is not overridden, and AutoClose is turned off.
            if (!AnyCtrlPressed()) {
                if (clip_reader.Finished) {
                    if (!AutoClose) {
                        scrollbar.value = 1f;
                        SetButtonsActive(Mode.ReadyToPlay);
                    }
                    else {
                        // In auto-close mode the dialog closes itself when the clip ends.
                        gameObject.DestroyGameObject();
                    }
                    break;
                }

                int curpage = clip_reader.CurrentPage;

                // update scrollbar
                float pos = (float)curpage / num_pages;
                float old_pos = scrollbar.value;
                // Eases the scrollbar toward the playing page: at 90 frames per second Exp(-9 ×
                // 0.011) ≈ 0.905, so about 10% of the gap closes each frame.
                pos = Mathf.Lerp(pos, old_pos, Mathf.Exp(-3f * 3 * Time.deltaTime));
                scrollbar.value = pos;

                // download more data
                if (download_page - curpage < 16) {
                    if (clip_reader.ShouldAskForPage(download_page)) {
                        var ops = new List<object>();
                        ops.Add(new KAudioSubcmdPage { p = download_page });
                        SceneLoader.Get<NetworkConn>().ExecuteOperations(ops, true);
                    }
                    download_page++;
                }
            }
            else
                AutoClose = false;

            yield return null;
        }
    }

    IEnumerator _AudioWaveRecording() {
        while (current_mode == Mode.Recording && clip_writer != null && !clip_writer.Finished) {
            SetWaveIconAmplitude(clip_writer.Amplitude);
            yield return null;
        }

        // If the loop ends while still Recording, e.g. because the writer finished on its own, the
        // dialog returns to Nothing and reloads without sending the record operations.
        if (current_mode == Mode.Recording) {
            SetButtonsActive(Mode.Nothing);
            auto_start = false;
            ReloadDpy();
        }
    }

    public void ClickPause() {
        if (num_pages <= 0) {
            MakeEmpty();
            return;
        }
        if (clip_reader != null)
            clip_reader.StopPlaying();
        // The scrollbar then steps back half a page, e.g. 0.0125 with 40 pages.
        SetButtonsActive(Mode.ReadyToPlay);

        // show us one sample earlier, to appear as if the click on pause was instantaneous
        scrollbar.value -= .5f / num_pages;
    }

    /// <summary>
    /// Set by whoever opens the dialog, and replaced on each note update.
    /// </summary>
    internal TextNoteDisplay dpy = null;
    int text_entity_id = -1;
    /// <summary>
    /// -1 so the first header never counts as already loaded.
    /// </summary>
    double text_date = -1;
    /// <summary>
    /// Zero means no clip; ClickPlay and ClickPause then fall back to Empty.
    /// </summary>
    int num_pages;
    public RawImage waveIconImage;
    RectTransform waveIconRtr;
    public Color waveIconDisabled;
    public Color waveIconReady;
    public Color waveIconPlay;
    public Color waveIconRecord;
    bool auto_start;
    public ScrollbarWithClick scrollbar;
    /// <summary>
    /// Turning it on selects the close button, turning it off clears the selection; assigning the
    /// current value does nothing.
    /// </summary>
    internal bool AutoClose {
        get {
            return _auto_close;
        }
        set {
            if (_auto_close != value)
            {
                _auto_close = value;
                if (_auto_close)
                    closeButton.Select();
                else
                    PopupDialogCanvas.Deselect();
            }
        }
    }
    bool _auto_close = false;
    public Button playButton, pauseButton, recButton;
    public Button closeButton;
    public Text recordingText;

    /// <summary>
    /// Releasing the scrollbar while playing restarts playback from the new position.
    /// </summary>
    void ScrollbarClicked() {
        if (current_mode == Mode.Playing && num_pages > 0)
            ClickPlay();
    }

    bool current_text_selected = false;

    Coroutine sb_pos_changing;

    AudioClipReader clip_reader = null;
    AudioClipWriter clip_writer = null;

    enum Mode {
        Nothing,            // idle (no audio clip, or currently downloading one)
        Empty,              // no audio clip
        ReadyToPlay,        // stopped playing
        Playing,            // stream data while playing
        Recording,          // recording from mic
    }
    Mode current_mode;

    void SetWaveIconAmplitude(float amplitude) {
        // Maps amplitude 0..1 to a height of 1..100, e.g. 0.5 gives 50.5, so the icon never
        // collapses.
        float h = amplitude * 99f + 1f;
        waveIconRtr.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, h);
    }

    void OnDestroy() {
        // The event is reached through the type, not this instance, so unsubscribing stops
        // callbacks into a destroyed dialog.
        TextNotes.text_notes_updated -= TextNotesUpdated;
    }
    void TextNotesUpdated() {
        // Looks the note up again by the cached id, since the old display may have been replaced.
        dpy = SceneLoader.Get<TextNotes>().GetTextNoteDisplayById(text_entity_id);
        if (dpy == null)  // popup went deleted together with the note
            GetComponent<PopupDialog>().DoCloseDialog();
        else
            ReloadDpy();
    }

    [Serializable]     // to display in the logs
	public class KAudioSubcmdPage {
		/// <summary>
		/// Index of the page to download.
		/// </summary>
		public int p;       // for download
		public string cmd = "audio";
	}
    [Serializable]     // to display in the logs
	public class KAudioSubcmdPlay {
        public string cmd = "audio";
        public string subcmd = "play";
        public int text_id;
	}
}

}
