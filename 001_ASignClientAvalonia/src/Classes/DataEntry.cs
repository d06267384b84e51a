/*
 * Holds three byte arrays named ef, cmd and sig, all null until set.
 */
namespace ASignClientAvalonia.Classes
{
    public class DataEntry
    {
        public byte[] ef;
        public byte[] cmd;
        public byte[] sig;

        public DataEntry()
        {
            ef = null;
            cmd = null;
            sig = null;
        }
    }
}
