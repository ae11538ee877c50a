using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Text;
using Unique.Macro.Util.Logger;

/// <summary>
/// Serves one client at a time. Each connection handles one request line and one response line,
/// then the pipe is closed and recreated.
/// </summary>
internal sealed class PipeServer : IDisposable
{
    private readonly string _pipeName;
    private readonly Func<string, string> _handler;

    private readonly object _serverLock = new object();
    private Thread _thread;
    private NamedPipeServerStream _server;
    private volatile bool _running;

    public PipeServer(string pipeName, Func<string, string> handler)
    {
        _pipeName = pipeName;
        _handler = handler ?? throw new ArgumentNullException("handler");
    }

    public bool IsRunning => _running;

    public bool Start()
    {
        // A blank pipe name, or a second Start while running, does nothing and returns false.
        if (string.IsNullOrWhiteSpace(_pipeName)) return false;

        if (_running) return false;

        _running = true;
        _thread = new Thread(ServerLoop)
        {
            IsBackground = true,
            Name = "RemoteT_Agent_PipeServer",
        };
        _thread.Start();
        return true;
    }

    private void ServerLoop()
    {
        while (_running)
        {
            try
            {
                using (var pipe = new NamedPipeServerStream(
                    _pipeName,
                    PipeDirection.InOut,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.None))
                {
                    // The pipe is published so that Dispose can close it and unblock
                    // WaitForConnection from another thread.
                    // A Dispose that ran before this point found no pipe, so the loop stops here.
                    lock (_serverLock)
                    {
                        if (!_running) return;
                        _server = pipe;
                    }

                    pipe.WaitForConnection();
                    // Wakes here when Dispose closes the pipe, or when a client connects after the
                    // stop. In both cases the loop exits without answering.
                    if (!_running) return;

                    // UTF-8 without a BOM, so the client does not receive a preamble ahead of the
                    // first line.
                    var utf8 = new UTF8Encoding(false);
                    // leaveOpen is true. The using on pipe owns the stream, so the reader and
                    // writer must not close it first.
                    using (var reader = new StreamReader(pipe, utf8, false, 1024, true))
                    using (var writer = new StreamWriter(pipe, utf8, 1024, true) { AutoFlush = true })
                    {
                        string request = reader.ReadLine();
                        string response;
                        try
                        {
                            // A null result from the handler is reported as "OK". A missing or
                            // blank line gets "Invalid request".
                            response = string.IsNullOrWhiteSpace(request) ? "Invalid request" : (_handler(request) ?? "OK");
                        }
                        catch (Exception ex)
                        {
                            MyLog.WriteLine("[PipeCmd] handler error: " + ex.Message, LogType.UI);
                            response = "ERR";
                        }

                        // Rewrites certain substrings of the response so that it stays on one line
                        // for the client's ReadLine.
                        writer.WriteLine(response.Replace(ResourceStrings.LookupString(11435), ResourceStrings.LookupString(11437)).Replace(ResourceStrings.LookupString(11439), ResourceStrings.LookupString(11437)));
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                // Exceptions raised during shutdown are expected from Dispose closing the pipe, so
                // they are logged only while still running.
                if (_running) MyLog.WriteLine("[MacroPipeCmd] 管道已释放", LogType.UI);
            }
            catch (IOException ex)
            {
                // A pipe name held by another instance fails every time, so the retry waits.
                if (_running) { MyLog.WriteLine("[PipeCmd] IO init error: " + ex.Message, LogType.UI); Thread.Sleep(1000); }
            }
            catch (Exception ex)
            {
                if (_running) { MyLog.WriteLine("[PipeCmd] server loop error: " + ex.Message, LogType.UI); Thread.Sleep(1000); }
            }
            finally
            {
                lock (_serverLock)
                {
                    _server = null;
                }
            }
        }
    }

    public void Dispose()
    {
        // Cleared before closing the pipe so that the loop sees the stop flag when
        // WaitForConnection returns.
        _running = false;

        lock (_serverLock)
        {
            try { _server?.Dispose(); }
            catch (Exception ex) { MyLog.WriteLine("[PipeCmd] _server dispose failed: " + ex.Message, LogType.UI); }

            _server = null;
        }

        // Waits at most 500 ms. The thread is a background thread, so it cannot keep the process
        // alive.
        if (_thread != null && _thread.IsAlive)
            _thread.Join(500);
    }
}
