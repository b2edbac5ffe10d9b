/*
 * Toggles the lobby between a home view and a guild view. A click flips IsHome, mirrors it into
 * the static LobbyMode.IsAtGuild flag, sets the caption to the other destination, and plays that
 * view's music. It then runs a coroutine that fades out, moves the main camera to a random preset
 * for the new view, swaps the active icon parents, and fades back in. The component starts in the
 * home view, and Awake and Start publish that state before any click.
 */
using System;
using System.Collections;
using UnityEngine;

public class SwitchGuildButton : MonoBehaviour
{
    public UnityEngine.GameObject GuildObject;
    public UILabel CaptionText;
    /// <summary>
    /// Starts true, so the first click goes to the guild. IsAtGuild is always kept as the inverse
    /// of this flag.
    /// </summary>
    private bool IsHome = true;

    private void Awake()
    {
        LobbyMode.IsAtGuild = !this.IsHome;
    }

    /// <summary>
    /// The camera and scene changes happen while the screen is faded out and the transition is
    /// frozen, so the jump is not seen. The 0.35 s wait matches the later fade-in length. The
    /// camera preset index is picked at random from the guild arrays.
    /// </summary>
    private IEnumerator GoGuild()
    {
        LobbyMode.instance.Transition.Freeze(true);
        LobbyMode.instance.Transition.FadeOut(false);
        yield return new UnityEngine.WaitForSeconds(0.35f);
        int num = UnityEngine.Random.Range(0, LobbyMode.instance.CameraRotationGuild.Length);
        LobbyMode.instance.MainCamera.transform.position = LobbyMode.instance.CameraPositionGuild[num];
        LobbyMode.instance.MainCamera.transform.rotation = UnityEngine.Quaternion.Euler(LobbyMode.instance.CameraRotationGuild[num]);
        if (GuildObject != null)
        {
            GuildObject.SetActive(true);
        }
        FlyingIconObject.homeSetParent.SetActive(false);
        FlyingIconObject.guildSetParent.SetActive(true);
        LobbyMode.instance.Transition.Freeze(false);
        LobbyMode.instance.Transition.FadeIn(false, 0.35f);
        yield break;
    }

    /// <summary>
    /// Mirrors GoGuild with the base camera arrays. It hides GuildObject and shows the home icon
    /// parent again.
    /// </summary>
    private IEnumerator GoHome()
    {
        LobbyMode.instance.Transition.Freeze(true);
        LobbyMode.instance.Transition.FadeOut(false);
        yield return new UnityEngine.WaitForSeconds(0.35f);
        int num = UnityEngine.Random.Range(0, LobbyMode.instance.CameraPositionBase.Length);
        LobbyMode.instance.MainCamera.transform.position = LobbyMode.instance.CameraPositionBase[num];
        LobbyMode.instance.MainCamera.transform.rotation = UnityEngine.Quaternion.Euler(LobbyMode.instance.CameraRotationBase[num]);
        if (GuildObject != null)
        {
            GuildObject.SetActive(false);
        }
        FlyingIconObject.guildSetParent.SetActive(false);
        FlyingIconObject.homeSetParent.SetActive(true);
        LobbyMode.instance.Transition.Freeze(false);
        LobbyMode.instance.Transition.FadeIn(false, 0.35f);
        yield break;
    }

    private void OnClick()
    {
        SystemSFX.GetInstance().Play("SFX/System/ok", 0f);
        // IsHome is flipped before branching, so the branch taken is the destination. The caption
        // then names the opposite view, which is where the next click will go.
        this.IsHome = !this.IsHome;
        LobbyMode.IsAtGuild = !this.IsHome;
        if (this.IsHome)
        {
            this.CaptionText.text = Caption.Get("GoGuild");
            base.StopCoroutine("GoHome");
            base.StopCoroutine("GoGuild");
            base.StartCoroutine(this.GoHome());
            MusicManager.play("BGM/SystemLobby/base", 1f, 1f);
        }
        else
        {
            this.CaptionText.text = Caption.Get("GoHome");
            base.StopCoroutine("GoHome");
            base.StopCoroutine("GoGuild");
            base.StartCoroutine(this.GoGuild());
            MusicManager.play("BGM/SystemLobby/adventurer_club", 1f, 1f);
            // Entering the guild also fires the "EnterGuild" tutorial event, anchored to the UI
            // camera.
            LobbyMode.instance.TriggerTutorialEvent("EnterGuild", "Tut/Guild", LobbyMode.instance.UICamera.transform);
        }
    }

    private void Start()
    {
        LobbyMode.IsAtGuild = !this.IsHome;
        // The initial caption offers the guild, matching the starting home state, and any guild
        // scenery is hidden.
        this.CaptionText.text = Caption.Get("GoGuild");
        if (this.GuildObject != null)
        {
            this.GuildObject.SetActive(false);
        }
    }

    private void Update()
    {
    }
}
