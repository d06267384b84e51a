/*
 * Base for items scheduled by RoundRobinTemplate2, which reads Weight to build its schedule and
 * skips items whose IsValid returns false.
 */
namespace SolviDor.DataStructures
{
    public abstract class RoundRobinItem
    {
        public virtual int Weight 
        { 
            get
            {
                return 1;
            }
        }

        public virtual bool IsValid()
        {
            return true;
        }
    }
}
