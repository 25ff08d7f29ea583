using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ModelContextProtocol.Protocol;

namespace TeklaMcpServer
{
    internal partial class Program
    {
        /// <summary>
        /// Clients of the hosted assistants run models with a large context, so the small-context
        /// advice is not given to them.
        /// </summary>
        internal static bool fsx(string clientName)
        {
            return clientName != null && (clientName.IndexOf("claude", StringComparison.OrdinalIgnoreCase) >= 0 || clientName.IndexOf("codex", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private sealed partial class cj
        {
            internal partial struct fhp
            {
                /// <summary>The call-tool filter: runs RecordCall around the next handler.</summary>
                public void MoveNext()
                {
                    CallToolResult result;
                    try
                    {
                        ConfiguredValueTaskAwaitable<CallToolResult>.ConfiguredValueTaskAwaiter awaiter;
                        if (bcwp != 0)
                        {
                            awaiter = RecordCall(context, bcwr.next.Invoke, bcwr.vtf.debugRecorder, bcwr.vtf.errorLogWriter, cancellationToken).ConfigureAwait(false).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                bcwp = 0;
                                bcxi = awaiter;
                                bcwq.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = bcxi;
                            bcxi = default;
                            bcwp = -1;
                        }
                        result = awaiter.GetResult();
                    }
                    catch (Exception ex)
                    {
                        bcwp = -2;
                        bcwq.SetException(ex);
                        return;
                    }
                    bcwp = -2;
                    bcwq.SetResult(result);
                }

                public void SetStateMachine(IAsyncStateMachine stateMachine)
                {
                    bcwq.SetStateMachine(stateMachine);
                }
            }
        }
    }
}
