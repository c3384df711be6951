using System.ComponentModel;
using System.Windows.Forms;


namespace SVLibrary
{
    public delegate void AsyncProgressChangedEventHandler(object sender, AsyncProgressChangedEventArgs e);

    public delegate void AsyncWorkCompletedEventHandler(object sender, AsyncWorkCompletedEventArgs e);

    /// <summary>
    /// The AsyncOperation is what lets the worker post progress and completion back to the caller's
    /// context.
    /// </summary>
    public delegate void AsynchronousWorker(AsyncOperation asyncOp, params object[] obj);

    /// <summary>
    /// Adds nothing to ProgressChangedEventArgs; it gives AsyncProgressChangedEventHandler an
    /// argument type of its own.
    /// </summary>
    public class AsyncProgressChangedEventArgs : ProgressChangedEventArgs
    {
        public AsyncProgressChangedEventArgs(int progressPercentage, object userState)
            : base(progressPercentage, userState)
        {
        }
    }

    /// <summary>
    /// Adds nothing to AsyncCompletedEventArgs; error, cancelled and userState are passed straight
    /// through.
    /// </summary>
    public class AsyncWorkCompletedEventArgs : AsyncCompletedEventArgs
    {
        public AsyncWorkCompletedEventArgs(System.Exception error, bool cancelled, object userState)
            : base(error, cancelled, userState)
        {
        }
    }
}
