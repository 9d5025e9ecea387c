/*
 * A Future whose work is started by calling its Run method.
 */
namespace SelbeVel;

public interface RunnableFuture<V>: Future<V>{
    void Run();
}
