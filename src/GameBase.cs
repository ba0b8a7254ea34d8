/*
 * Base MonoBehaviour for the mini-games. On Awake it registers with Game and caches the event
 * system and the singleton managers. Subclasses then report to Game through CreateQuestion, which
 * starts a question, and SaveQuestion, which advances with Next. CreateHistory packs difficulty,
 * question and reaction into a JSON record.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class GameBase : MonoBehaviour
{
    protected Game gameMain;

    protected EventSystem eventSystem;

    protected Utils utils;

    protected ActionManager actionManager;

    protected AudioManager audioManager;

    protected SystemManager systemManager;

    /// <summary>
    /// Seeded from a fresh GUID's hash, so games created close together still get different random
    /// sequences.
    /// </summary>
    protected System.Random rand = new System.Random(System.Guid.NewGuid().GetHashCode());

    protected int difficult = 2;

    protected string question = "";

    protected string reaction = "";

    public string Reaction
    {
        get
        {
            return reaction;
        }
    }

    /// <summary>
    /// Registers itself with Game when it wakes in the scene, so gameMain is available from the
    /// start. Subclasses that override this must call base, or the managers stay null.
    /// </summary>
    protected virtual void Awake()
    {
        Game.SetGame(this);
        gameMain = Game.self;
        eventSystem = EventSystem.current;
        utils = Singleton<Utils>.Instance;
        actionManager = Singleton<ActionManager>.Instance;
        audioManager = Singleton<AudioManager>.Instance;
        systemManager = Singleton<SystemManager>.Instance;
    }

    private void Start()
    {
    }

    private void Update()
    {
    }

    protected virtual void CreateQuestion()
    {
        if (gameMain != null)
        {
            gameMain.StartQuestion();
        }
    }

    public virtual void SaveQuestion()
    {
        if (gameMain != null)
        {
            gameMain.Next(false, true);
        }
    }

    /// <summary>
    /// Subclasses override this to record different fields. The base version writes the three
    /// protected fields as they stand when it is called.
    /// </summary>
    public virtual JSONObject CreateHistory()
    {
        JSONObject json = new JSONObject();
        json.AddField("difficult", difficult);
        json.AddField("question", question);
        json.AddField("reaction", reaction);
        return json;
    }

    /// <summary>
    /// Only disables the component. Subclasses that start sounds or delayed work override this to
    /// stop them too.
    /// </summary>
    public virtual void Stop()
    {
        enabled = false;
    }

    public virtual void Replay(Button btn)
    {
    }

    public virtual void Timeout()
    {
    }

    public virtual void GameOver()
    {
    }
}
