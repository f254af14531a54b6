/*
 * Loads the Clint City pass tasks and the player's progress on them through API calls, and queues
 * progressed tasks for display. LoadPass must succeed before LoadPlayerPass and
 * GetLastPassProgression matter, since those only update tasks already in the list and skip
 * unknown IDs. Kate dialogues are fetched per task or per category and split into the two
 * speakers' lines before Views.Rewards shows them. Progress display is held back by one-second
 * LeanTween retries while the rewards view or certain battle steps are on screen.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;

public class ClintCityPassMng : MonoBehaviour
{
    public static ClintCityPassMng Instance;
    // First dare task; it is not a pass task.
    const int FirstDareTaskID = 85;
    public const int DECK_TASK_ID = 4;
    /// <summary>
    /// Null until LoadPass receives a "tasks" key. GetTasksCountForCategory reads it without a null
    /// guard, so it needs that load first.
    /// </summary>
    private List<PassTask> tasks;
    public List<PassTask> Tasks { get { return tasks; } }

    public ClintCityPassMng()
    {
        Instance = this;
    }

    /// <summary>
    /// FIFO queue: GetLastPassProgression appends tasks, and ShowNextProgressedTask shows and
    /// removes the head.
    /// </summary>
    private List<PassTask> progressedTasksQueue = new List<PassTask>();

    public void LoadPass(System.Action onPassLoaded, System.Action onFailed = null)
    {
        API.DoSingleApiCall(new APICall("ccpass.data", null, (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                if (onFailed != null) onFailed();
                return;
            }
            // Without a "tasks" key, the previous list is kept. With one, the list is rebuilt from
            // new objects, so PassTask references held elsewhere stop receiving updates.
            if (data.Exist("tasks"))
            {
                tasks = new List<PassTask>();
                foreach (object taskData in (List<object>)data.Get("tasks"))
                {
                    PassTask pt = new PassTask(new Data(taskData));
                    // The first dare is left out of the pass tasks.
                    if (pt.ID != FirstDareTaskID)
                        tasks.Add(pt);
                }
            }
            if (onPassLoaded != null)
                onPassLoaded();
        }));
    }

    public void LoadPlayerPass(System.Action onPlayerPassLoaded, System.Action onFailed = null)
    {
        API.DoSingleApiCall(new APICall("ccpass.get", null, (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                if (onFailed != null) onFailed();
                return;
            }
            if (data.Exist("tasks"))
            {
                foreach (object taskData in (List<object>)data.Get("tasks"))
                {
                    Data d = new Data(taskData);
                    int id = d.Get<int>("id");
                    // IDs not in the list are ignored. break stops at the first match.
                    foreach (PassTask pt in tasks ?? new List<PassTask>())
                        if (pt.ID == id)
                        {
                            pt.SetData(d);
                            break;
                        }
                }
            }
            // A task already done when the pass loads never passes through
            // ShowNextProgressedTask, so the milestones of done tasks are
            // announced here.
            AnnounceMilestones();
            if (onPlayerPassLoaded != null)
                onPlayerPassLoaded();
        }, (string answer) =>
        {
            // The second callback receives a string answer and also only calls onFailed.
            if (onFailed != null) onFailed();
        }));
    }

    /// <summary>
    /// Reports every done task on each call, not only newly done ones, so a repeated LoadPlayerPass
    /// sends the same milestones again.
    /// </summary>
    void AnnounceMilestones()
    {
        foreach (PassTask pt in tasks ?? new List<PassTask>())
            if (pt.IsDone)
                Telemetry.VisaMilestone(Telemetry.MilestoneForTask(pt.ID));
    }

    // Splits a dialogue array into the lines of each speaker (isPlayerLine)
    static void SplitDialogue(Data data, string key, out List<string> kateLines, out List<string> playerLines)
    {
        // Both lists are always created, so callers can read Count even when the key is missing.
        kateLines = new List<string>();
        playerLines = new List<string>();
        if (!data.Exist(key)) return;
        foreach (object lineData in (List<object>)data.Get(key))
        {
            Data d = new Data(lineData);
            if (d.Get<bool>("isPlayerLine"))
                playerLines.Add(d.Get<string>("text"));
            else
                kateLines.Add(d.Get<string>("text"));
        }
    }

    // Opens Kate's call for a task: the help dialogue while the task is
    // pending, the finished one once it is done or when there is no help.
    public void ShowKateTaskDialog(int taskID, bool finished, bool skipCall, PassHighlight highlight = PassHighlight.NONE,
        PassTask.CATEGORY category = PassTask.CATEGORY.NONE, System.Action<bool> onResolved = null)
    {
Dictionary<string, object> dData = new Dictionary<string, object>();
dData.Add("taskID", taskID);
        API.DoSingleApiCall(new APICall("ccpass.dialogues", dData, (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
            {
                if (onResolved != null) onResolved(false);
                return;
            }
            List<string> finishedKate, finishedPlayer, helpKate, helpPlayer;
            SplitDialogue(data, "finishedDialogue", out finishedKate, out finishedPlayer);
            SplitDialogue(data, "helpDialogue", out helpKate, out helpPlayer);
            List<string> kateLines, playerLines;
            // Example: for a pending task with no help lines, the finished dialogue is used. If
            // that is also empty, onResolved(false) is called and nothing is shown.
            if (finished || helpKate.Count == 0)
            {
                kateLines = finishedKate;
                playerLines = finishedPlayer;
            }
            else
            {
                kateLines = helpKate;
                playerLines = helpPlayer;
            }
            if (kateLines.Count == 0)
            {
                if (onResolved != null) onResolved(false);
                return;
            }
            Telemetry.ScreenView("kate_dialog", "task=" + taskID);
            Views.Rewards.ShowKateCall(skipCall, kateLines, playerLines, highlight, category);
            if (onResolved != null) onResolved(true);
        }));
    }

    // Opens Kate's call announcing a newly unlocked category
    public void ShowKateCategoryDialog(int categoryID)
    {
Dictionary<string, object> dData = new Dictionary<string, object>();
dData.Add("categoryID", categoryID);
        API.DoSingleApiCall(new APICall("ccpass.dialogues", dData, (Data data, ErrorsData errors) =>
        {
            // Errors are dropped without any callback.
            if (errors != null && errors.HasErrors())
                return;
            List<string> kateLines, playerLines;
            SplitDialogue(data, "transitionDialogue", out kateLines, out playerLines);
            if (kateLines.Count == 0)
                return;
            Telemetry.ScreenView("kate_dialog", "category=" + categoryID);
            Views.Rewards.ShowKateCall(false, kateLines, playerLines, PassHighlight.NONE, PassTask.CATEGORY.UNKNOWN, true);
        }));
    }

    public void OnPassStepViewed(int seenID, System.Action onPassStepViewed)
    {
Dictionary<string, object> dData = new Dictionary<string, object>();
dData.Add("id", seenID);
        API.DoSingleApiCall(new APICall("ccpass.setSeen", dData, (Data data, ErrorsData errors) =>
        {
            // onPassStepViewed only runs when the call succeeds.
            if (errors != null && errors.HasErrors())
                return;
            if (onPassStepViewed != null)
                onPassStepViewed();
        }));
    }

    public void GetLastPassProgression()
    {
        // Because && binds before ||, play_card blocks only while a card is on the board, while
        // versus and post_round always block. The check retries every second with no limit until
        // it clears.
        if (Views.Rewards.RewardsShown || (BattleMng.Presentation.SceneOpen && (BattleMng.FightStep.Equals("play_card") && BattleMng.Presentation.CardOnBoard || BattleMng.FightStep.Equals("versus") || BattleMng.FightStep.Equals("post_round"))))
        {
            LeanTween.delayedCall(1, GetLastPassProgression);
            return;
        }

        API.DoSingleApiCall(new APICall("ccpass.progressed", null, (Data data, ErrorsData errors) =>
        {
            if (errors != null && errors.HasErrors())
                return;
            if (data.Exist("tasks"))
            {
                foreach (object taskData in (List<object>)data.Get("tasks"))
                {
                    Data d = new Data(taskData);
                    int id = d.Get<int>("id");
                    foreach (PassTask pt in tasks ?? new List<PassTask>())
                        if (pt.ID == id)
                        {
                            pt.AddedQuantity = 0;
                            pt.SetData(d);
                            // The same PassTask instance can be queued more than once if it
                            // progresses again before it is shown.
                            progressedTasksQueue.Add(pt);
                            break;
                        }
                }
            }
            // Only the head is shown here; later entries wait for further calls.
            ShowNextProgressedTask();
        }));
    }

    public void ShowNextProgressedTask()
    {
        if (progressedTasksQueue.Count < 1)
            return;
        
        // Returns without scheduling a retry, so the next entry needs another call from elsewhere.
        if (Views.Rewards.ProgressedTaskShown)
            return;

        if (Views.Rewards.RewardsShown)
        {
            LeanTween.delayedCall(1, ShowNextProgressedTask);
            return;
        }

        // Shown before removal, so the head is still in the queue when ShowProgressedTask runs.
        Views.Rewards.ShowProgressedTask(progressedTasksQueue[0]);
        progressedTasksQueue.RemoveAt(0);
    }

    public int GetTasksCountForCategory(PassTask.CATEGORY category, bool finished)
    {
        int result = 0;
        foreach (PassTask pt in Tasks)
        {
            if (pt.Category == category)
            {
                // With finished set, only done tasks count; otherwise every task in the category
                // counts.
                if (finished && !pt.IsDone)
                    continue;
                ++result;
            }
        }
        return result;
    }

    /// <summary>
    /// Busca un PassTask por ID en la lista de tareas.
    /// </summary>
    public PassTask GetTask(int taskID)
    {
        // Null when tasks are not loaded or no task has that ID.
        return tasks?.FirstOrDefault(pT => pT.ID == taskID);
    }

    /// <summary>
    /// True when task 2 is done and the deck task is still pending.
    /// </summary>
    public static bool DeckStepPending()
    {
        // Also false before LoadPass fills the list, since GetTask then returns null.
        if (Instance == null) return false;
        var step1 = Instance.GetTask(2);
        var step2 = Instance.GetTask(DECK_TASK_ID);
        return step1 != null && step1.IsDone && step2 != null && !step2.IsDone;
    }
}
