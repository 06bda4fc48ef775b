/*
 * Runs the transfer component through its lifecycle by queuing each step (Init, Connect, Start,
 * Stop, Disconnect, Terminate) as a job on one active object, so the steps run one after another
 * in call order. Init builds a TransferControl and a TransferServer, with the server reporting to
 * the control and the control holding the server as its connection. Initialization is confirmed
 * only when the control invokes the confirmInit callback. The other steps send their confirmation
 * after their try block, and exceptions go to Dus.FatalException. Connect and Start rely on Init
 * having assigned both objects.
 */
using Ixvera.IFace.AO;
using Ixvera.IFace.Pri2;
using System;
using Ixvera.Proglibs.Dus;

namespace Ixvera.Dvcprx.Transfer
{
    public class TransferModule : Module, IDisposable
    {
        /// <summary>
        /// Single job queue for every lifecycle step; it is also handed to TransferControl, so the
        /// control's work can share the same queue.
        /// </summary>
        private IActiveObject mActiveObject;
        private TransferServer mTransferServer;
        private TransferControl mTransferControl;

        public TransferModule(): base()
        {
            mActiveObject = ActiveObjectFactory.CreateActiveObject();
        }

        protected override void Init()
        {
            mActiveObject.Schedule(() =>
            {
                try
                {
                    Dus.Trace2();
                    // The control is built first because the server's constructor takes it as its
                    // ITransferConnectionReport, so protocol callbacks from the server land in the
                    // control.
                    mTransferControl = new TransferControl(mActiveObject);
                    mTransferServer = new TransferServer(mTransferControl);
                    // ConfirmInit is not called in this job; it waits until the control invokes
                    // the confirmInit callback passed here.
                    mTransferControl.SetTransferConnection(mTransferServer, confirmInit);
                }
                catch (Exception e)
                {
                    Dus.FatalException(e);
                }
            });
        }

        /// <summary>
        /// Callback given to the control in Init; confirming here means the base class sees
        /// initialization as done only when the control calls back, not when Init's job ends.
        /// </summary>
        public void confirmInit()
        {
            Dus.Trace2("Receive confirmation");
            ConfirmInit();
        }

        protected override void Connect()
        {
            mActiveObject.Schedule(() =>
            {
                Dus.Trace2();
                try
                {
                    // The control connects before the server because the server's Connect reads
                    // the control's mServerPeerName field.
                    mTransferControl.Connect();
                    mTransferServer.Connect(mTransferControl.mServerPeerName);
                }
                catch (Exception e)
                {
                    Dus.FatalException(e);
                }
                // Outside the try, so the confirmation is sent after a caught exception as well.
                ConfirmConnect();
            });
        }

        protected override void Start()
        {
            mActiveObject.Schedule(() =>
            {
                Dus.Trace2();
                try
                {
                    mTransferControl.Start();
                    mTransferServer.Start();
                }
                catch (Exception e)
                {
                    Dus.FatalException(e);
                }
                ConfirmStart();
            });
        }

        protected override void Stop()
        {
            mActiveObject.Schedule(() =>
            {
                Dus.Trace2();
                try
                {
                    // Null check covers an Init that threw before the server was assigned; the
                    // server is stopped and the control is left alone.
                    if (mTransferServer != null)
                    {
                        mTransferServer.Stop();
                    }
                }
                catch (Exception e)
                {
                    Dus.FatalException(e);
                }
                ConfirmStop();
            });
        }

        protected override void Disconnect()
        {
            mActiveObject.Schedule(() =>
            {
                Dus.Trace2();
                try
                {
                    if (mTransferControl != null)
                    {
                        // The control disconnects before the server, the reverse of Connect, where
                        // the control also went first.
                        mTransferControl.Disconnect();
                    }
                    if (mTransferServer != null)
                    {
                        mTransferServer.Disconnect();
                    }
                }
                catch (Exception e)
                {
                    Dus.FatalException(e);
                }
                ConfirmDisconnect();
            });
        }

        protected override void Terminate()
        {
            mActiveObject.Schedule(() =>
            {
                try
                {
                    Dus.Trace2();
                    // The control is only released here; the server is disposed and cleared, so
                    // later lifecycle steps see nulls.
                    mTransferControl = null;
                    if (mTransferServer != null)
                    {
                        mTransferServer.Dispose();
                        mTransferServer = null;
                        Dus.Trace2("Transfer server disposed");
                    }
                }
                catch (Exception e)
                {
                    Dus.FatalException(e);
                }
                ConfirmTerminate();
            });
        }

        /// <summary>
        /// Standard dispose pattern; the component objects are released in Terminate, not here.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool disposed = false;
        /// <summary>
        /// Guards so repeated Dispose calls, or the finalizer after Dispose, only trace once; no
        /// resources are freed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                Dus.Trace2();
                disposed = true;
            }
        }

        /// <summary>
        /// Only reached if Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~TransferModule()
        {
            Dispose(false);
        }
    }
}
