namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// A kind of constraint image a cloud render panel can take.
    /// </summary>
    public class CloudConstraintTypeItem
    {
        public string Title { get; set; } = "";
    }
}
