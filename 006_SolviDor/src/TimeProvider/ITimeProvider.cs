/*
 * Abstracts the current time so callers can substitute a controllable clock.
 */
namespace SolviDor.TimeProvider
{
    public interface ITimeProvider
    {
        public DateTime UtcNow { get; }
        public DateTime Now { get; }
    }
}
