namespace Selvotro
{
    #region class POM

    /// <summary>
    /// The password of the month. ProVis6 creates one and uses none of it, so it has no members.
    /// </summary>
    public class POM
    {
    }

    #endregion
}
