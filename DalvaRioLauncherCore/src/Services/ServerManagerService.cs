using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace DalvaRio.Launcher.Core.Services
{
    public sealed class ServerStatusResult
    {
        public bool IsOwnerMachine { get; init; }
        public bool IsRunning { get; init; }
        public bool LoginRunning { get; init; }
        public bool GameRunning { get; init; }
        public string Message { get; init; } = "";
        public string LogsPath { get; init; } = "";
    }

    /// <summary>
    /// All status checks and startup waits use the same fixed ports: 1237 for login and 1239 for
    /// game.
    /// </summary>
    public static class ServerManagerService
    {
        private const string ServerBaseDir = @"C:\Users\syvetra\Games\AAEmu";

        // Корректные пути к скомпилированным исполняемым файлам серверного ядра
        private static readonly string LoginExePath = Path.Combine(ServerBaseDir, "source", "AAEmu.Login", "bin", "Debug", "net10.0", "AAEmu.Login.exe");
        private static readonly string GameExePath = Path.Combine(ServerBaseDir, "source", "AAEmu.Game", "bin", "Debug", "net10.0", "AAEmu.Game.exe");

        // Путь к фоновому супервизору процессов
        private static readonly string DaemonScript = Path.Combine(ServerBaseDir, "tools", "ArcheAgeServerDaemon.py");

        public static readonly string LogsPath = Path.Combine(ServerBaseDir, "source", "AAEmu.Game", "bin", "Debug", "net10.0", "Logs", "Server.log");

        /// <summary>
        /// Признак хост-машины владельца, на которой физически развёрнуты серверные бинарники.
        /// Авто-запуск локального кластера доступен только там, где он вообще может быть собран.
        /// </summary>
        public static bool IsOwnerMachine =>
            File.Exists(LoginExePath) && File.Exists(GameExePath);

        /// <summary>
        /// Returns true only if a connection to host:port completes within timeoutMs. Any
        /// exception, refusal or timeout gives false, and the client is disposed on every path.
        /// </summary>
        public static bool TestTcpPort(int port, string host = "127.0.0.1", int timeoutMs = 1500)
        {
            try
            {
                using var client = new TcpClient();
                var result = client.BeginConnect(host, port, null, null);
                bool success = result.AsyncWaitHandle.WaitOne(timeoutMs, false);
                // WaitOne only signals that the attempt finished, so Connected is what tells a
                // success from a refusal.
                if (success && client.Connected)
                {
                    client.EndConnect(result);
                    return true;
                }
                return false;
            }
            catch { return false; }
        }

        public static async Task<ServerStatusResult> CheckStatusAsync()
        {
            // Each probe can block for up to 1.5 s, so both run on the thread pool instead of the
            // caller's thread.
            return await Task.Run(() =>
            {
                // На игроцких машинах локального кластера нет: не пингуем порты,
                // а честно помечаем режим подключения.
                if (!IsOwnerMachine)
                {
                    return new ServerStatusResult
                    {
                        IsOwnerMachine = false,
                        IsRunning = false,
                        Message = "Режим игрока (удалённый сервер)"
                    };
                }

                bool loginAlive = TestTcpPort(1237);
                bool gameAlive = TestTcpPort(1239);
                // Running means both ports answer. Login up with game down is reported as the game
                // server still loading, and any other mix as stopped.
                bool isFullyOnline = loginAlive && gameAlive;

                return new ServerStatusResult
                {
                    IsOwnerMachine = true,
                    IsRunning = isFullyOnline,
                    LoginRunning = loginAlive,
                    GameRunning = gameAlive,
                    LogsPath = LogsPath,
                    Message = isFullyOnline
                        ? "Сервер активен (Login: 1237, Game: 1239)"
                        : (loginAlive ? "Game Server загружается..." : "Сервер остановлен")
                };
            });
        }

        /// <summary>
        /// Returns true when both ports answer, or at once when this is not the owner machine.
        /// Returns false on launch failure, timeout or a cancellation seen between probes.
        /// Cancellation during a delay throws OperationCanceledException instead.
        /// </summary>
        public static async Task<bool> EnsureServerRunningAsync(IProgress<string>? progress = null, CancellationToken ct = default)
        {
            // Удалённый режим: серверного кластера на этой машине нет —
            // тихо считаем готовым.
            if (!IsOwnerMachine)
            {
                return true;
            }

            var status = await CheckStatusAsync();
            if (status.IsRunning)
            {
                progress?.Report("Сервер уже работает (Login: 1237, Game: 1239).");
                return true;
            }

            progress?.Report(status.LoginRunning ? status.Message : "Запуск серверных служб ArcheAge Classic...");

            // The daemon is started and not tracked, so nothing here waits for it, watches it or
            // stops it. python.exe is resolved by the shell because UseShellExecute is true. With
            // login already up the cluster is running and the game server is still loading its
            // world, so no second supervisor is started and only the waits below run.
            var psi = new ProcessStartInfo
            {
                FileName = "python.exe",
                Arguments = $"\"{DaemonScript}\"",
                WorkingDirectory = ServerBaseDir,
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };

            try
            {
                if (!status.LoginRunning) Process.Start(psi);
            }
            catch (Exception ex)
            {
                progress?.Report("Ошибка запуска супервизора сервера: " + ex.Message);
                return false;
            }

            progress?.Report("Ожидание готовности Login Server (порт 1237)...");
            // Login gets 45 probes one second apart, each with its own 1.5 s timeout, so roughly
            // 45 to 112 seconds in all.
            for (int i = 0; i < 45; i++)
            {
                if (ct.IsCancellationRequested) return false;
                if (TestTcpPort(1237)) break;
                await Task.Delay(1000, ct);
            }

            // The loop ends the same way on success and on running out, so the port is probed once
            // more to tell them apart.
            if (!TestTcpPort(1237))
            {
                progress?.Report("[ОШИБКА] Login Server не ответил на порту 1237. См. логи: " + LogsPath);
                return false;
            }

            progress?.Report("Ожидание загрузки игрового мира Game Server (порт 1239)...");
            // Game gets 120 probes two seconds apart, at least four minutes, giving world loading
            // more time than login.
            for (int i = 0; i < 120; i++)
            {
                if (ct.IsCancellationRequested) return false;
                if (TestTcpPort(1239))
                {
                    progress?.Report("Сервер ArcheAge Classic готов к подключениям!");
                    return true;
                }
                await Task.Delay(2000, ct);
            }

            progress?.Report("[ОШИБКА] Game Server не открыл порт 1239 вовремя. См. логи: " + LogsPath);
            return false;
        }
    }
}
