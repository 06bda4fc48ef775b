// Stand-in for the active object library Ixvera.IFace.AO: each active object runs the actions
// scheduled on it one at a time, in order, on its own background thread.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.AO
{
    public interface IActiveObject
    {
        void Schedule(Action action);
        Inner<T> CreateInner<T>(T value);
    }

    /// <summary>
    /// State that belongs to one active object and is only touched from its scheduled actions.
    /// </summary>
    public class Inner<T> : IDisposable
    {
        public Inner(T value)
        {
            Value = value;
        }

        public T Value { get; }

        public void Dispose()
        {
            (Value as IDisposable)?.Dispose();
        }
    }

    public static class ActiveObjectFactory
    {
        public static IActiveObject CreateActiveObject()
        {
            return new ActiveObject();
        }

        private class ActiveObject : IActiveObject
        {
            private readonly BlockingCollection<Action> mActions = new BlockingCollection<Action>();

            public ActiveObject()
            {
                new Thread(Run) { IsBackground = true, Name = "ActiveObject" }.Start();
            }

            public void Schedule(Action action)
            {
                mActions.Add(action);
            }

            public Inner<T> CreateInner<T>(T value)
            {
                return new Inner<T>(value);
            }

            private void Run()
            {
                foreach (Action action in mActions.GetConsumingEnumerable())
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        Dus.FatalException(e);
                    }
                }
            }
        }
    }
}
