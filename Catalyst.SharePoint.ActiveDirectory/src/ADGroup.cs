namespace Catalyst.SharePoint.ActiveDirectory
{
    /// <summary>
    /// A directory group.
    /// </summary>
    public class ADGroup
    {
        public string Name { get; set; }

        internal string DistinguishedName { get; set; }
    }
}
