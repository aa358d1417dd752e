// Stand-in for the maker's SYNEVELCommon library, which is not available here: a delegate with
// its arguments, and Invoke for ThreadPool.QueueUserWorkItem.
using System;
using System.Reflection;

namespace SYNEVELCommon
{
    public class DelegateArgs
    {
        public Delegate D;

        public object[] A;

        public DelegateArgs(Delegate a_D, object[] a_A)
        {
            D = a_D;
            A = a_A;
        }

        /// <summary>
        /// Runs the delegate with its arguments. An exception is written to the trace, since on a
        /// thread-pool thread it would end the process.
        /// </summary>
        public static void Invoke(object a_State)
        {
            DelegateArgs v_Args = (DelegateArgs)a_State;
            try
            {
                v_Args.D.DynamicInvoke(v_Args.A);
            }
            catch (TargetInvocationException v_Exception)
            {
                System.Diagnostics.Trace.WriteLine(v_Exception.InnerException, "DelegateArgs");
            }
        }
    }
}
