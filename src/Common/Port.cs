/*
 * A COM port entry for a selection list. ToString appends a busy marker when the port could not be
 * opened.
 */
namespace Common
{
    public class Port
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public bool IsBusy { get; set; }

        public Port(int id, string name, bool isBusy)
        {
            Id = id;
            Name = name;
            IsBusy = isBusy;
        }

        public override string ToString()
        {
            return IsBusy ? Name + "(Занят)" : Name;
        }
    }
}
