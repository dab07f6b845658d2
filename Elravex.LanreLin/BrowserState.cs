namespace Elravex.LanreLin
{
    /// <summary>
    /// Starts at 0 and the values follow in declared order.
    /// </summary>
    public enum BrowserState : int
    {
        ReadyForNavigate = 0,
        BeginNavigate,//Start navigate
        Navigating,
        Navigated, //navigated,but not necessary to complete load
        NatigateFail,
    }
}
