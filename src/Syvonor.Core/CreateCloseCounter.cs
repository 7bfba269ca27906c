namespace Syvonor.Core
{
    /// <summary>
    /// Counts how many objects of one kind were created and closed; callers increment Create and
    /// Close directly.
    /// </summary>
    public class CreateCloseCounter
    {
        public CreateCloseCounter(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public int Create { get; set; }

        public int Close { get; set; }

        public void Clear()
        {
            Create = 0;
            Close = 0;
        }

        public override string ToString()
        {
            return $"{Name}: Create: {Create}, Close: {Close}";
        }
    }
}
