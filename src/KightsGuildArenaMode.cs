/*
 * Runs the knights-guild arena screen. If the player is logged in, Start clears the arena data and
 * either reports back from a stage (AskBattleResult plus the polling loop) or enters the arena
 * first; in both cases it also requests team cooldowns. AskServer is the polling loop: each pass
 * refreshes the arena data, tries to match into a battle while attacking, then sleeps based on the
 * attack wait or the arena time left, and it ends on the result page once the time reaches zero.
 * Every server call follows the same pattern: step the kgArena iterator, then wait frame by frame
 * until the response object's IsDone. askServerCoroutine holds the running loop so that
 * StartAskServer and OnDisable can stop it.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class KightsGuildArenaMode : MonoBehaviour
{
    [SerializeField]
    private GVGbasicPage basicPanel;

    /// <summary>
    /// Assigned in Awake only when still null.
    /// </summary>
    private KightsGuildArenaMode instance;

    private IEnumerator askServerCoroutine;

    public KightsGuildArenaMode Instance
    {
        get { return instance; }
    }

    void Awake()
    {
        if (instance == null)
        {
            instance = this;
        }
    }

    // Use this for initialization  
    void Start ()
    {
        // Without a login, none of the arena requests start and the mode is left unchanged.
        if (!ServerUtil.IsLogin())
        {
            return;
        }

        Resources.UnloadUnusedAssets();

        ClientData.instance.kgArena.Clear();
      
        // The mode is read here before it is overwritten below, which is how a return from
        // StageMode is detected.
        if (GlobalStates.CurrentMode == GlobalStates.Mode.StageMode)
        {
            StartAskServer();
            StartCoroutine(AskBattleResult());
        }
        else
        {
            StartCoroutine(EnterArena());
        }

        StartCoroutine(AskTeamCoolDown());
        
        GlobalStates.CurrentMode = GlobalStates.Mode.KightsGuildArenaMode;
    }

    void OnDisable()
    {
        if (askServerCoroutine != null)
        {
            StopCoroutine(askServerCoroutine);
        }
    }

    // Update is called once per frame
    void Update () {
	
	}

    private void StartAskServer()
    {
        // Any running loop is stopped first, so only one AskServer loop runs at a time.
        if (askServerCoroutine != null)
        {
            StopCoroutine(askServerCoroutine);
            askServerCoroutine = null;
        }
        askServerCoroutine = AskServer();
        StartCoroutine(askServerCoroutine);
    }
     
    private IEnumerator EnterArena()
    {
        KnightGuildArenaResponseObject kgao = new KnightGuildArenaResponseObject();
        IEnumerator e = ClientData.instance.kgArena.EnterArena(kgao);
        while (e.MoveNext())
            yield return e.Current;

        // The response may still be pending after the iterator finishes, so this waits one frame
        // at a time until it is done.
        while (!kgao.IsDone)
        {
            yield return null;
        }

        // A failed entry leaves for the "UISystem" scene; only a successful one starts polling.
        if (!kgao.Success)
        {
            Application.LoadLevel("UISystem");
        }
        else
        {
            StartAskServer();
        }
    }

    private IEnumerator AskServer()
    {
        while (true)
        {
            // The loop ends without any further action once the arena is no longer in its activity
            // period.
            if (!ClientData.instance.kgArena.CheckInActivity())
            {
                yield break;
            }

            KnightGuildArenaResponseObject kgao = new KnightGuildArenaResponseObject();
            IEnumerator e = ClientData.instance.kgArena.AskServer(kgao);
            while (e.MoveNext())
                yield return e.Current;

            while (!kgao.IsDone)
            {
                yield return null;
            }

            if (kgao.Success)
            {
                basicPanel.UpdateData();
            }

            float attackLeftTime = 0;
            // 詢問公會戰的戰鬥進入
            if (ClientData.instance.kgArena.IsAttacking() && ClientData.instance.kgArena.GetClientAttackWaitLeftTime() >= 0)
            {
                kgao = new KnightGuildArenaResponseObject();
                e = ClientData.instance.kgArena.ArenaBattleMatch(kgao);
                while (e.MoveNext())
                    yield return e.Current;

                while (!kgao.IsDone)
                {
                    yield return null;
                }

                if (kgao.Success)
                {
                    // Args[0] holds a bool; true sends the player into the stage and ends the
                    // loop.
                    bool enter = (bool)kgao.Args[0];
                    if (!enter)
                    {
                        long leftTime = ClientData.instance.kgArena.GetClientAttackWaitLeftTime();
                        
                        // For example, 2 seconds left makes the next poll run after 2 seconds; 0,
                        // or 3 or more, falls through to the arena-time branch.
                        if (leftTime < 3)
                        {
                            attackLeftTime = (float)leftTime;
                        }
                    }
                    else
                    {
                        InitPrefab.GoStageScene();
                        yield break;
                    }      
                }
            }

            if (attackLeftTime > 0)
            {
                yield return new WaitForSeconds(attackLeftTime);
            }
            else
            {
                long arenaLeftTime = ClientData.instance.kgArena.GetArenaLeftTime();

                // For example, 100 seconds left waits 3.1 seconds, 2 left waits 2 seconds, and
                // exactly 0 asks the server whether the arena has ended.
                if (arenaLeftTime > 3)
                {
                    yield return new WaitForSeconds(3.1f);
                }
                else
                {
                    // 公會戰結束
                    if (arenaLeftTime == 0)
                    {
                        kgao = new KnightGuildArenaResponseObject();
                        e = ClientData.instance.kgArena.AskArenaEnd(kgao);
                        while (e.MoveNext())
                            yield return e.Current;

                        while (!kgao.IsDone)
                        {
                            yield return null;
                        }

                        // A successful end request shows the result page and stops polling; with
                        // ReloadData it waits for the refreshed remaining time.
                        if (kgao.Success)
                        {
                            basicPanel.SetResultPage();
                            break;
                        }
                        else if (kgao.ReloadData)
                        {
                            arenaLeftTime = ClientData.instance.kgArena.GetArenaLeftTime();
                            yield return new WaitForSeconds((float)arenaLeftTime);
                        }
                    }

                    yield return new WaitForSeconds((float)arenaLeftTime);
                }
            }   
        }
        
   }

    /// <summary>
    /// A one-shot request; this coroutine only waits for it to complete and does not read the
    /// response.
    /// </summary>
    private IEnumerator AskTeamCoolDown()
    {
        KnightGuildArenaResponseObject kgao = new KnightGuildArenaResponseObject();
        IEnumerator e = ClientData.instance.kgArena.AskTeamCoolDown(kgao);
        while (e.MoveNext())
            yield return e.Current;

        while (!kgao.IsDone)
        {
            yield return null;
        }
    }

    private IEnumerator AskBattleResult()
    {
        // Like AskTeamCoolDown, this only waits for completion; it runs only when returning from a
        // stage.
        KnightGuildArenaResponseObject kgao = new KnightGuildArenaResponseObject();
        IEnumerator e = ClientData.instance.kgArena.AskBattleResult(kgao);
        while (e.MoveNext())
            yield return e.Current;

        while (!kgao.IsDone)
        {
            yield return null;
        }
    }
}
