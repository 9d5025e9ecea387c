/*
 * Pending result contract supporting cancellation, completion checks and timed retrieval.
 */
namespace SelbeVel;

public interface Future<V>{
    bool Cancel(bool mayInterruptIfRunning);
    bool IsCancelled();
    bool IsDone();
    V Get();
    V Get(long timeout, Time.TimeUnit unit);
}
