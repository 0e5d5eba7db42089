/*
 * Connects a caller-owned TcpClient with an upper limit on waiting, in an awaitable form and a
 * blocking form. Both go through Start, which turns a synchronous throw into a faulted task so
 * that errors surface the same way in both. On timeout the connect is not cancelled; it is handed
 * to Observe and left to finish. The result is true only when the connect finished in time and
 * client.Connected is true.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace WelbeFen.API
{
    /// <summary>
    /// ホスト名/IP アドレスへの TCP 接続を、タイムアウト付きで行い、
    /// 呼び出し元スレッドを長時間ブロックしない形で行うヘルパー。
    /// </summary>
    public static class SocketConnect
    {
        /// <summary>
        /// 接続を非同期で待機する。接続の完了を待つのが <paramref name="timeoutMs"/>
        /// ミリ秒を超えた場合は `false` を返し、呼び出し元は完了まで待たない
        /// （接続処理本体は裏で決着するまで続行・完了後に結果を破棄する）。
        /// </summary>
        /// <param name="client">接続先に使用する TcpClient（呼び出し側が所有・破棄する）。</param>
        /// <param name="host">IP アドレスまたはホスト名。</param>
        /// <param name="port">接続先ポート。</param>
        /// <param name="timeoutMs">待機の上限時間（ミリ秒）。</param>
        /// <returns><paramref name="timeoutMs"/> ミリ秒以内に接続が完了したときだけ `true`。</returns>
        public static async Task<bool> TryConnectAsync(TcpClient client, string host, int port, int timeoutMs)
        {
            Task connect = Start(client, host, port);
            // The delay task is not cancelled when the connect wins; it just runs out on its own.
            Task completed = await Task.WhenAny(connect, Task.Delay(timeoutMs));
            // The reference comparison tells which task finished first.
            if (!ReferenceEquals(completed, connect))
            {
                Observe(connect);
                return false;
            }
            try
            {
                // Awaiting the already completed task rethrows its failure here, where it becomes
                // false.
                await connect;
                return client.Connected;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 接続を<b>同期で</b>待機する。接続の完了を待つのが <paramref name="timeoutMs"/>
        /// ミリ秒を超えた場合は `false` を返す（接続処理本体は裏で決着するまで続行・
        /// 完了後に結果を破棄する）。
        /// UIスレッドからの呼び出しでは使わないこと（非同期版の <see cref="TryConnectAsync"/> を使用）。
        /// </summary>
        public static bool TryConnect(TcpClient client, string host, int port, int timeoutMs)
        {
            Task connect = Start(client, host, port);
            try
            {
                // Wait throws if the connect faults within the time limit; the catch below turns
                // that into false.
                if (connect.Wait(timeoutMs))
                {
                    return client.Connected;
                }
            }
            catch (Exception)
            {
                return false;
            }
            // This is reached only when the wait timed out.
            Observe(connect);
            return false;
        }

        private static Task Start(TcpClient client, string host, int port)
        {
            try
            {
                // A literal IP address skips name resolution, while any other string goes to the
                // host-name overload.
                return IPAddress.TryParse(host, out IPAddress address)
                    ? client.ConnectAsync(address, port)
                    : client.ConnectAsync(host, port);
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        /// <summary>
        /// タイムアウトした接続タスクは完了を待たず捨てるため、後から例外（失敗・
        /// 中断された接続）が起きた場合は例外を観測済みにして
        /// `TaskScheduler.UnobservedTaskException` を避ける。
        /// </summary>
        private static void Observe(Task task)
        {
            // Reading t.Exception marks the failure as observed. Because of OnlyOnFaulted, the
            // continuation runs only when the connect fails.
            task.ContinueWith(
                t => t.Exception,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        }
    }
}
