// Stand-in for Unity's engine: UnityWebRequest, with no network behind it (every request ends in
// a connection error, never Success), and the AOT attribute for native callbacks.
using System;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public string text => "";
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError }
        public static UnityWebRequest Get(string uri) => new();
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public DownloadHandler downloadHandler { get; set; } = new();
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            result = Result.ConnectionError;
            return new UnityWebRequestAsyncOperation { isDone = true };
        }
        public void Dispose() { }
    }
}

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MonoPInvokeCallbackAttribute : Attribute { public MonoPInvokeCallbackAttribute(Type type) { } }
}
