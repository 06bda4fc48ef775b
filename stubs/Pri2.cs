// Stand-in for the process framework Ixvera.IFace.Pri2 that hosts modules: a host brings a module
// up (Init, Connect, Start) and down (Stop, Disconnect, Terminate), each step waiting for the
// module's confirmation.
using System;
using System.Threading;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Pri2
{
    public abstract class Module
    {
        private readonly SemaphoreSlim mConfirmed = new SemaphoreSlim(0);

        protected abstract void Init();
        protected abstract void Connect();
        protected abstract void Start();
        protected abstract void Stop();
        protected abstract void Disconnect();
        protected abstract void Terminate();

        protected void ConfirmInit() { mConfirmed.Release(); }
        protected void ConfirmConnect() { mConfirmed.Release(); }
        protected void ConfirmStart() { mConfirmed.Release(); }
        protected void ConfirmStop() { mConfirmed.Release(); }
        protected void ConfirmDisconnect() { mConfirmed.Release(); }
        protected void ConfirmTerminate() { mConfirmed.Release(); }

        public void BringUp()
        {
            Step(Init);
            Step(Connect);
            Step(Start);
        }

        public void BringDown()
        {
            Step(Stop);
            Step(Disconnect);
            Step(Terminate);
        }

        private void Step(Action step)
        {
            Dus.Trace2(step.Method.Name);
            step();
            mConfirmed.Wait();
        }
    }
}
