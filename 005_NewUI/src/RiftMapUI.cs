/*
 * Turns the current rift's path tree into a flat map model (Nodes and Roads with local positions),
 * gives it to the RiftHud for drawing, handles stage picks and animates the skill XP values that
 * the HUD reads back. ShowMap resets the pick lock, rebuilds the model and schedules the XP
 * animation before the HUD is asked to show the map. GeneratePaths walks the tree depth-first,
 * placing each child 500 units to the right of its parent and adding a road for it. Each real leaf
 * is extended with a chain of five fake nodes. ChoseStage blocks repeated picks through
 * hasClickedOnStage until its delayed callbacks release it.
 */
using System.Collections.Generic;
using UnityEngine;

public class RiftMapUI : MonoBehaviour
{
    /// <summary>
    /// Horizontal step added by PlaceStage from a parent to each child.
    /// </summary>
    private const float distance = 500f;
    /// <summary>
    /// Vertical spread used by GetPosYToAdd for children of TOP and MIDDLE parents.
    /// </summary>
    private const float height = 600f;
    private const float flattenMagnitude = 5f;

    /// <summary>
    /// Pick lock: set by ChoseStage and cleared by ShowMap, by ReleaseStagePick and 2 s after a
    /// pick's callback runs.
    /// </summary>
    bool hasClickedOnStage = false;

    // UITK XP / level-up animation state (driven by RunXpFlow via LeanTween).
    private float uitkXpFill = 0f;
    private bool uitkLevelUpShown = false;
    private string uitkXpGainText = null;

    /// <summary>
    /// The fraction CurrentLevelXP / NextLevelXP as tweened by RunXpFlow; it reads 1 at the peak of
    /// a level-up.
    /// </summary>
    public float UITKXpBarFill { get { return uitkXpFill; } }
    public bool UITKLevelUpShown { get { return uitkLevelUpShown; } }

    public Sprite UITKVignetteSprite
    {
        get { return null; }
    }

    /// <summary>
    /// One-shot consume of the latest gained-XP text (nullable).
    /// </summary>
    public string ConsumeXpGainText()
    {
        // Reading clears the field, so later calls return null until RunXpFlow writes a new text.
        string t = uitkXpGainText;
        uitkXpGainText = null;
        return t;
    }

    /// <summary>
    /// One dot on the map; fake nodes have a null Path and are numbered 1 to 5 through
    /// FakeStageNumber.
    /// </summary>
    public class MapNode
    {
        public Vector3 LocalPos;
        public RiftPath Path;
        public bool IsFake;
        public int FakeStageNumber;
        public MapNode Parent;
        public PATH_POSITION Position;
        public bool UITKIsOrigin;
        /// <summary>
        /// Set to ChoseStage only for nodes one stage past the first map path, which is what makes
        /// a node clickable.
        /// </summary>
        public System.Action<RiftPath> OnStageClicked;

        public bool UITKIsClickable { get { return OnStageClicked != null; } }

        public void OnClick()
        {
            if (OnStageClicked != null) OnStageClicked(Path);
        }

        /// <summary>
        /// UITK rarity color for the dot (prismatic path = white).
        /// </summary>
        public Color UITKDotColor
        {
            get
            {
                if (Path == null) return Color.white;
                if (Path.IsPrismatic) return Color.white;
                // The path's Rarity is cast to PATH_RARITIES and passed as both arguments of
                // GetPathColor.
                return RiftConfig.GetPathColor((RiftConfig.PATH_RARITIES)Path.Rarity, (RiftConfig.PATH_RARITIES)Path.Rarity);
            }
        }
        /// <summary>
        /// UITK stage-type icon (sprite from Resources/UITK/RiftMap). Null for fake nodes.
        /// </summary>
        public Sprite UITKStageTypeSprite
        {
            get
            {
                if (Path == null) return null;
                // Groups stage types into four icons: BANGERS with FIGHT, the four camp-like types
                // together, MIRROR on its own, and unknown for anything else.
                switch (Path.Stage.GetStageType())
                {
                    case RiftConfig.STAGE.BANGERS:
                    case RiftConfig.STAGE.FIGHT:
                        return Resources.Load<Sprite>("UITK/RiftMap/fight");
                    case RiftConfig.STAGE.MIRROR:
                        return Resources.Load<Sprite>("UITK/RiftMap/mirror");
                    case RiftConfig.STAGE.FIRECAMP:
                    case RiftConfig.STAGE.LEADER:
                    case RiftConfig.STAGE.BIVOUAC:
                    case RiftConfig.STAGE.MARKET:
                        return Resources.Load<Sprite>("UITK/RiftMap/bivouac");
                    default:
                        return Resources.Load<Sprite>("UITK/RiftMap/unknown");
                }
            }
        }
        /// <summary>
        /// UITK weather icon (sprite from Resources/UITK/RiftMap). Null for fake nodes.
        /// </summary>
        public Sprite UITKWeatherSprite
        {
            get
            {
                if (Path == null) return null;
                // ACID_HAIL shows the unknown icon, and any weather not listed falls back to the
                // sunny icon.
                switch (Path.Stage.GetWeather())
                {
                    case RiftConfig.WEATHER.WIND:
                        return Resources.Load<Sprite>("UITK/RiftMap/wind");
                    case RiftConfig.WEATHER.FOG:
                        return Resources.Load<Sprite>("UITK/RiftMap/foggy");
                    case RiftConfig.WEATHER.BLIZZARD:
                        return Resources.Load<Sprite>("UITK/RiftMap/blizzard");
                    case RiftConfig.WEATHER.RAIN:
                        return Resources.Load<Sprite>("UITK/RiftMap/rainy");
                    case RiftConfig.WEATHER.STORM:
                        return Resources.Load<Sprite>("UITK/RiftMap/storm");
                    case RiftConfig.WEATHER.SANDSTORM:
                        return Resources.Load<Sprite>("UITK/RiftMap/sandstorm");
                    case RiftConfig.WEATHER.MAGNETIC_STORM:
                        return Resources.Load<Sprite>("UITK/RiftMap/magnetic-storm");
                    case RiftConfig.WEATHER.ASH_CLOUDS:
                        return Resources.Load<Sprite>("UITK/RiftMap/ashesClouds");
                    case RiftConfig.WEATHER.AURORA_BOREALIS:
                        return Resources.Load<Sprite>("UITK/RiftMap/aurora");
                    case RiftConfig.WEATHER.RADIOACTIVITY:
                        return Resources.Load<Sprite>("UITK/RiftMap/radioactive");
                    case RiftConfig.WEATHER.ACID_HAIL:
                        return Resources.Load<Sprite>("UITK/RiftMap/unknown");
                    default:
                        return Resources.Load<Sprite>("UITK/RiftMap/sunny");
                }
            }
        }
    }

    /// <summary>
    /// A line from a parent node to a child node; LeftPath is the parent's path, RightPath the
    /// child's, and IsFake marks a child with no path.
    /// </summary>
    public class MapRoad
    {
        public Vector3 OriginPos;
        public Vector3 DestinationPos;
        public RiftPath LeftPath;
        public RiftPath RightPath;
        public bool IsFake;
    }

    /// <summary>
    /// Both lists are cleared and rebuilt by every GenerateMap call and read by the HUD after
    /// ShowRiftMap.
    /// </summary>
    public List<MapNode> Nodes = new List<MapNode>();
    public List<MapRoad> Roads = new List<MapRoad>();

    /// <summary>
    /// The vertical slot a node takes among its siblings; PlaceStage turns it into a y offset.
    /// </summary>
    public enum PATH_POSITION
    {
        TOP,
        TOP_MIDDLE,
        MIDDLE,
        BOTTOM_MIDDLE,
        BOTTOM
    }

    protected void OnDisable()
    {
        // Runs whenever this object deactivates, including the delayed deactivation after a pick,
        // so the HUD map closes with it.
        if (NewUI.RiftHud.Current != null) NewUI.RiftHud.Current.HideRiftMap();
    }

    public void ShowMap()
    {
        gameObject.SetActive(true);
        hasClickedOnStage = false;
        SoundMng.Instance.PlaySFX("rift_metro_jingle", 1f);

        // The model must be rebuilt before ShowRiftMap so the HUD gets this rift's nodes;
        // RunXpFlow only schedules work that starts 0.5 s later.
        GenerateMap();

        RunXpFlow();

        if (NewUI.RiftHud.Current != null) NewUI.RiftHud.Current.ShowRiftMap(this);
    }
    /// <summary>
    /// Client Side
    /// Allow the player to re-click onto a stage
    /// Used when a blocking happen during a stage selection progress
    /// </summary>
    public void ReleaseStagePick()
    {
        hasClickedOnStage = false;
    }

    public void ChoseStage(RiftPath path)
    {
        // return if tutorial is running and this action is not allowed
        if (!RiftScene.Instance.RiftTutorialUI.CanDoAction(RiftConfig.TUTORIAL_ACTION.CHOSE_MAP_STAGE)) return;

        // return if waiting for server
        if (hasClickedOnStage) return;

        hasClickedOnStage = true;

        // path.Position identifies the pick for RiftMng; everything after it runs only once
        // PickStage invokes this callback.
        RiftMng.Instance.PickStage(path.Position, () =>
        {
            SoundMng.Instance.PlaySFX("rift_metro_jingle", 1f);

            // The step advances after 0.5 s; at 2 s the lock is released, the tutorial is notified
            // and the map is hidden, through the HUD transition if there is one.
            LeanTween.delayedCall(0.5f, () =>
            {
                RiftScene.Instance.ProcessStep(true);
            });
            LeanTween.delayedCall(2f, () =>
            {
                hasClickedOnStage = false;
                RiftScene.Instance.RiftTutorialUI.OnAction(RiftConfig.TUTORIAL_ACTION.CHOSE_MAP_STAGE);
                if (NewUI.RiftHud.Current != null) NewUI.RiftHud.Current.PlayRiftTransition(() => gameObject.SetActive(false), true);
                else gameObject.SetActive(false);
            });
        });
    }


    private void GenerateMap()
    {
        Nodes.Clear();
        Roads.Clear();
        // The root is the rift's first map path with index 0 of 1 sibling, which gives it the
        // MIDDLE slot.
        GeneratePaths(RiftMng.Instance.CurrentRift.FirstMapPath, null, 0, 1);
    }

    private void GeneratePaths(RiftPath path, MapNode parent, int pathIndex, int siblingPathsCount)
    {
        MapNode node = new MapNode();
        node.Path = path;
        node.IsFake = path == null;
        node.Parent = parent;
        node.UITKIsOrigin = (parent == null && path != null);

        // One sibling gives MIDDLE; two give TOP_MIDDLE and BOTTOM_MIDDLE; three give TOP, MIDDLE
        // and BOTTOM. Any other pair keeps the enum default, TOP.
        switch (pathIndex)
        {
            case 0:

                switch (siblingPathsCount)
                {
                    case 1: node.Position = PATH_POSITION.MIDDLE; break;
                    case 2: node.Position = PATH_POSITION.TOP_MIDDLE; break;
                    case 3: node.Position = PATH_POSITION.TOP; break;
                }

                break;

            case 1:

                switch (siblingPathsCount)
                {
                    case 2: node.Position = PATH_POSITION.BOTTOM_MIDDLE; break;
                    case 3: node.Position = PATH_POSITION.MIDDLE; break;
                }

                break;

            case 2: // Always works
                node.Position = PATH_POSITION.BOTTOM;
                break;


        }

        if (path == null)
        {
            // The first fake node after a real path is numbered 1, and each further fake adds 1.
            if (parent.Path == null) node.FakeStageNumber = parent.FakeStageNumber + 1;
            else node.FakeStageNumber = 1;
        }

        // Clickable only if this path is the direct child of the current player position.
        if (path != null && path.Stage.StageNumber == RiftMng.Instance.CurrentRift.FirstMapPath.Stage.StageNumber + 1)
        {
            node.OnStageClicked = ChoseStage;
        }

        if (parent != null)
        {
            // PlaceStage reads parent.LocalPos, so the parent must already be placed; the
            // depth-first order guarantees this.
            node.LocalPos = PlaceStage(node);

            Roads.Add(
                new MapRoad()
                {
                    OriginPos = parent.LocalPos,
                    DestinationPos = node.LocalPos,
                    LeftPath = parent.Path,
                    RightPath = node.Path,
                    IsFake = path == null,
                }
            );
        }

        else node.LocalPos = new Vector3(300f, 0, 0);

        Nodes.Add(node);

        // Real nodes recurse into each child. A real leaf starts a fake chain, and fake nodes keep
        // adding one until FakeStageNumber reaches 5, so each real leaf ends with five fake nodes.
        if (path != null)
        {
            for (int i = 0; i < path.Paths.Count; i++)
                GeneratePaths(path.Paths[i], node, i, path.Paths.Count);

            if (path.Paths.Count < 1) GeneratePaths(null, node, 0, 1);
        }
        else if (node.FakeStageNumber < 5) GeneratePaths(null, node, 0, 1);
    }

    /// <summary>
    /// x is parent x + 500. y is parent y plus an offset from GetPosYToAdd: its x for TOP, its z
    /// for BOTTOM, half of each for the middle slots, and its y for MIDDLE. That y component is
    /// never set, so MIDDLE children stay level with their parent.
    /// </summary>
    private Vector3 PlaceStage(MapNode node)
    {
        Vector3 pos = new Vector3(distance, 0, 0);

        pos += node.Parent.LocalPos;

        // Fake nodes pass their FakeStageNumber in place of a stage number.
        Vector3 posToAdd = GetPosYToAdd(node.Parent, node.Path == null ? node.FakeStageNumber : node.Path.Stage.StageNumber);

        switch (node.Position)
        {
            case PATH_POSITION.TOP: pos += new Vector3(0, posToAdd.x, 0); break;
            case PATH_POSITION.TOP_MIDDLE: pos += new Vector3(0, posToAdd.x / 2f, 0); break;
            case PATH_POSITION.MIDDLE: pos += new Vector3(0, posToAdd.y, 0); break;
            case PATH_POSITION.BOTTOM_MIDDLE: pos += new Vector3(0, posToAdd.z / 2f, 0); break;
            case PATH_POSITION.BOTTOM: pos += new Vector3(0, posToAdd.z, 0); break;
        }

        return pos;
    }

    private Vector3 GetPosYToAdd(MapNode parent, int pathStage)
    {
        Vector3 _pos = Vector3.zero;
        if (parent == null) return _pos;

        // Offsets are divided by growth / 5, where growth = pathStage − current stage + 5, so
        // offsets shrink for later stages. One stage ahead gives growth 6 and a divisor of 1.2: a
        // TOP parent gives x = 600 / 1.2 = 500 and z = 300 / 1.2 = 250.
        float growth = pathStage - RiftMng.Instance.CurrentRift.Stage.StageNumber + (1f * 5);

        // The parent's slot sets the spread; x feeds the upper child slots and z the lower ones.
        switch (parent.Position)
        {
            case PATH_POSITION.TOP:
                _pos.x += height / (growth / 5f);
                _pos.z += 300f / (growth / 5f);
                break;
            case PATH_POSITION.TOP_MIDDLE:
                _pos.x += 300f / (growth / 5f);
                _pos.z += 150f / (growth / 5f);
                break;
            case PATH_POSITION.MIDDLE:
                _pos.x += height / (growth / 5f);
                _pos.z += -600f / (growth / 5f);
                break;
            case PATH_POSITION.BOTTOM_MIDDLE:
                _pos.x += -150f / (growth / 5f);
                _pos.z += -300f / (growth / 5f);
                break;
            case PATH_POSITION.BOTTOM:
                _pos.x += -300f / (growth / 5f);
                _pos.z += -600f / (growth / 5f);
                break;
        }

        return _pos;
    }

    public void OnSkillz() { Scene3DUi.Instance.ShowRiftSkillsFromRun(); }
    public void OnSkillGaugeTooltip()
    {
        Scene3DUi.Instance.ShowTooltip(T._("Skill experience gauge"), T._("Fill this gauge to unlock new skill points"));
    }
    public void OnObjectives()
    {
        // The objectives screen opens only after the explorer tab is unlocked; otherwise a popup
        // names the title of skill 5.
        if (!RiftMng.Instance.IsExplorerTabUnlocked())
        {
            Popups.Instance.Show(T._("Locked"), T._("Unlock the \"{0}\" skill first", RiftConfig.GetSkillTitle(5)));
            return;
        }
        Scene3DUi.Instance.ShowRiftObjectives();
    }

    /// <summary>
    /// Drives the skill XP bar to its post-run value, plays the level-up flash (when a
    /// skill point was gained), and sets the one-shot gained-XP text. All writes go to the UITK fields.
    /// </summary>
    private void RunXpFlow()
    {
        // Both delayed steps first check activeSelf, so closing the map during a delay skips the
        // rest of the flow.
        LeanTween.delayedCall(0.5f, () =>
        {
            if (!gameObject.activeSelf) return;
            Rift _r = RiftMng.Instance.CurrentRift;
            if (RiftMng.Instance.RiftPlayer == null || _r == null || _r.FirstMapPath == null) return;

            long _xp_won = 0;
            if (RiftMng.Instance.CurrentRift.FirstMapPath.Rewards != null)
            {
                foreach (Reward _reward in RiftMng.Instance.CurrentRift.FirstMapPath.Rewards)
                {
                    // Rewards whose type matches "theriftxp" in any letter case are summed into
                    // the gained-XP amount shown in the text.
                    if (_reward.Type.ToLowerInvariant().Equals("theriftxp"))
                        _xp_won += _reward.Value;
                }
            }

            // Pre-run values
            int _skill_points_before = RiftMng.Instance.RiftPlayer.AvailableSkillPoints;
            int _xp_before = RiftMng.Instance.RiftPlayer.CurrentLevelXP;
            // Ownership of skill 1 is recorded before SetData so a new unlock can be detected
            // afterwards.
            bool _had_map = RiftMng.Instance.RiftPlayer.UnlockedSkillsIDs.Contains(1);

            // Set the XP bar to its pre-award value.
            uitkXpFill = (float)_xp_before / (float)RiftMng.Instance.RiftPlayer.NextLevelXP;

            // Apply post-run rift player state (this is why we snapshotted above).
            RiftMng.Instance.RiftPlayer.SetData(RiftMng.Instance.CurrentRift.FirstMapPath.RiftPlayerData);

            LeanTween.delayedCall(0.75f, () =>
            {
                if (!gameObject.activeSelf) return;

                bool _just_unlocked_map = !_had_map && RiftMng.Instance.RiftPlayer.UnlockedSkillsIDs.Contains(1);
                // A new unlock of skill 1 counts as one extra skill point. For example, 2 points
                // before, 2 after and a new unlock give 3, which is more than 2, so the level-up
                // branch runs.
                int _skill_points_after = RiftMng.Instance.RiftPlayer.AvailableSkillPoints + (_just_unlocked_map ? 1 : 0);
                bool _something_changed = RiftMng.Instance.RiftPlayer.CurrentLevelXP != _xp_before
                    || !(_skill_points_after == _skill_points_before);

                // The text is set only when XP or points changed; the unlock line is added on a
                // new line, or stands alone.
                if (_something_changed) uitkXpGainText = "+" + _xp_won.ToString() + " " + T._("skills experience points");
                if (_just_unlocked_map) uitkXpGainText = (_something_changed ? uitkXpGainText + "\n" : "") + RiftConfig.GetSkillTitle(1) + " : " + T._("Unlocked");

                float _target_fill = (float)RiftMng.Instance.RiftPlayer.CurrentLevelXP / (float)RiftMng.Instance.RiftPlayer.NextLevelXP;

                // On a level-up the bar fills to 1 over 0.33 s, the flag stays true for 1 s, and
                // then the bar refills from 0 to the target over 0.33 s.
                if (_skill_points_after > _skill_points_before)
                {
                    // Level up: bar to full, then flash, then reset to post-award value.
                    LeanTween.value(gameObject, (float v) => { uitkXpFill = v; }, uitkXpFill, 1f, 0.33f).setOnComplete(() =>
                    {
                        uitkLevelUpShown = true;
                        LeanTween.delayedCall(1f, () =>
                        {
                            uitkLevelUpShown = false;
                            LeanTween.value(gameObject, (float v) => { uitkXpFill = v; }, 0f, _target_fill, 0.33f);
                        });
                    });
                }
                else
                {
                    // Without a level-up, the bar moves from its pre-award value to the target in
                    // a single 0.33 s tween.
                    LeanTween.value(gameObject, (float v) => { uitkXpFill = v; }, uitkXpFill, _target_fill, 0.33f);
                }
            });
        });
    }
}
