/*
 * Generic task contract whose Call method returns a value of V.
 */
namespace SelbeVel;

public interface Callable<V>{
    V Call();
}
