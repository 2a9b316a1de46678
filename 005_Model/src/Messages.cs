/*
 * Names six message kinds, numbered zero to five in order.
 */
namespace Model
{
    public enum Messages
    {
        MainView,
        BeginTest,
        UpdateGraph,        
        TroubleShoot,
        LangaugeChanged,
        MainViewNoPopup,
    }
}
