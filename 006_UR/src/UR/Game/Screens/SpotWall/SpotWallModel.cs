/*
 * SpotPostAction names the extra actions a post offers; SpotWallChange gives the wall, comments
 * and people each a Reset bit beside their update bit.
 */
namespace UR.Game.Screens.SpotWall {
    public enum SpotPostAction {
        None,
        Report,
        Promote
    }

    [System.Flags]
    public enum SpotWallChange {
        None = 0,
        WallReset = 1 << 0,
        Wall = 1 << 1,        // timeline data or paging state
        WallCounts = 1 << 2,
        CommentsReset = 1 << 3,
        Comments = 1 << 4,
        PeopleReset = 1 << 5,
        People = 1 << 6,
        PeopleProbe = 1 << 7
    }
}
