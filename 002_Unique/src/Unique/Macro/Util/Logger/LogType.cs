namespace Unique.Macro.Util.Logger
{
    public enum LogType
    {
        None,
        UI,
        ADMIN_UI,
    }
}
