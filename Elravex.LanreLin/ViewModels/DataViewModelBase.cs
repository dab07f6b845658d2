namespace Elravex.LanreLin.ViewModels
{
    /// <summary>
    /// Data loading handler
    /// </summary>
    /// <param name="loading">true if you want to tell caller you are loading, false if you are not</param>
    public delegate void DataLoadingEventHandler(bool loading);
}
