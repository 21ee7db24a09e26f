/*
 * Names the states ClientFormManager reports, from Init to Quit.
 */
namespace Cytanor.Com.BaseUtil.UI
{
    public enum ClientFormManagerState
    {
        Init,
        Started,
        Logined,
        Logouted,
        Quit,
    }
}
