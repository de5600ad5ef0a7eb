namespace dradaria.agent.ReactiveManagement
{
    public enum KeySpecial
    {
        None,
        Pause,
        PageUp,
        PageDown,
        End,
        Home,
        LeftArrow,
        UpArrow,
        RightArrow,
        DownArrow,
        PrintScreen,
        Insert,
        Delete,
        F1,
        F2,
        F3,
        F4,
        F5,
        F6,
        F7,
        F8,
        F9,
        F10,
        F11,
        F12,
        F13,
        F14,
        CtrlC,
        CtrlBreak,
        Alt,
    }

}
