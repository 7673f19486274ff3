namespace Runtime.Modules.OPCServer.Models
{
    /// <summary>
    /// A tag that the OPC UA server exposes as a variable.
    /// </summary>
    public class TagDefinition
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string DataType { get; set; }
    }
}
