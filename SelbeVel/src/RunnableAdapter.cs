/*
 * Lets a Runnable be used as a Callable<T>: Call runs the task, then returns the result fixed at
 * creation. The constructor has default private access, so instances come only from the two static
 * Callable factories. Both factories throw NullReferenceException for a null task, and the
 * one-argument form returns a RunnableAdapter<object> whose result is null.
 */
using System;


namespace SelbeVel
{
    public class RunnableAdapter<T> : Callable<T>
    {
        private Runnable task;
        private T result;

        RunnableAdapter(Runnable task, T result)
        {
            this.task = task;
            this.result = result;
        }
        public T Call()
        {
            task.Run();
            return result;
        }

        public static RunnableAdapter<T> Callable(Runnable task, T result)
        {
            if (task == null)
                throw new NullReferenceException();
            return new RunnableAdapter<T>(task, result);
        }

        public static RunnableAdapter<object> Callable(Runnable task)
        {
            if (task == null)
                throw new NullReferenceException();
            return new RunnableAdapter<object>(task, null);
        }
    }
}
