using System;

namespace UR.Game.Screens.Support {
    public enum SupportPane {
        Home,
        Chat,      // the assistant conversation
        New,       // create a request
        Requests,  // the list
        Request,   // one request and reply
    }

    public enum SupportAttachTarget { NewRequest, Reply }

    [Flags]
    public enum SupportChange {
        None = 0,
        Body = 1 << 0,
        Escalation = 1 << 1,
        LoadError = 1 << 2,     // a request pane failed
    }
}
