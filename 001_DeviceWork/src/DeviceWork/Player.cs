/*
 * Replays a recorded emulator log. Load parses text lines into CommandItem entries, and Play walks
 * them either on the calling thread or with one worker per logged thread. Top-level commands
 * (device switch, current and archive parameter reads) run through ExecuteCurrentCommand, which
 * calls into the created device. The device's own Time and Protocol calls then pull the next
 * logged entries of the same thread through GetNextCommand and check them against what the device
 * does. The executed flags on the commands, total_commands and CurrentThread.lastCommand are
 * shared state guarded by lock(this); Load must run before Play, and FinalizeEmulation clears
 * ThreadId when a run ends.
 */
namespace DeviceWork
{
    public static partial class Emulator
    {
        public class Player : EmuEvents
        {
            public delegate void LogEvent(string text);
            /// <summary>
            /// Factory supplied by the host; both Play overloads refuse to start without it, and
            /// each SwitchDevice command calls it with the logged device model and a fresh
            /// VirtualSerial.
            /// </summary>
            public delegate DeviceBase CreateDevice(int Model, SerialTepl.IConnectorSerial serial);

            /// <summary>
            /// Thrown when the log and the replayed device diverge; the single-threaded Play stops
            /// the whole run on it, and a worker in the multi-threaded Play stops only itself.
            /// </summary>
            private class ExecuteException : System.Exception
            {
                public ExecuteException(string message)
                    : base(message)
                { }
            }

            /// <summary>
            /// Signals that the current log thread has no unexecuted entries left; GetNextCommand
            /// throws it only when the search is limited to the current thread.
            /// </summary>
            private class EofException : ExecuteException
            {
                public EofException()
                    : base(null)
                { }
            }

            private class ParseException : System.Exception
            {
                /// <summary>
                /// Building the exception writes it to the log at once, so a parse failure is
                /// logged even when IgnoreParseErrors later lets the loop continue.
                /// </summary>
                public ParseException(Player pl, string message)
                    : base(message)
                {
                    pl.LogFrm("!!! ОШИБКА парсера. {0}", message);
                }
            }

            /// <summary>
            /// One parsed log line: command name, timestamp, log thread id, device id (read only
            /// for SwitchDevice), the remaining name&lt;value&gt; operands, and a flag marking the
            /// line as consumed.
            /// </summary>
            private class CommandItem
            {
                public class Param
                {
                    public string name;
                    public string value;
                }

                public string name;
                public System.DateTime date;
                public int thread;
                public int device;
                /// <summary>
                /// Reset by each Play, set by GetNextCommand when the entry is consumed, and
                /// cleared again by DeviceFailure or when a worker hands the entry back.
                /// </summary>
                public bool executed;
                public Player player;
                public System.Collections.Generic.List<Param> param_list = new System.Collections.Generic.List<Param>();
                public CommandItem(Player player)
                {
                    if (player == null) throw new System.ArgumentNullException("player");
                    this.player = player;
                }

                /// <summary>
                /// Operand names may repeat (several Param operands per line), so every match is
                /// returned in file order.
                /// </summary>
                public string[] GetValues(string name)
                {
                    System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
                    foreach (Param P in param_list) if (P.name == name) list.Add(P.value);
                    return list.ToArray();
                }
                /// <summary>
                /// A missing operand gives an empty string, which looks the same as an empty value;
                /// the overload with exists tells them apart.
                /// </summary>
                public string GetValue(string name)
                {
                    string[] list = GetValues(name);
                    if (list.Length == 0) return string.Empty;
                    return list[0];
                }
                public string GetValue(string name, out bool exists)
                {
                    string[] list = GetValues(name);
                    exists = list.Length > 0;
                    if (!exists) return string.Empty;
                    return list[0];
                }

                /// <summary>
                /// The bracketed number is the player's CurrentThread.lastCommand, not this item's
                /// own position, so it matches only the command currently running.
                /// </summary>
                public override string ToString()
                {
                    return string.Format("[{0}] {1}: Thread {2}{3}", player.CurrentThread.lastCommand, this.name, thread, device > 0 ? ", Device " + device : string.Empty);
                }
            }

            /// <summary>
            /// Per-thread or per-device debug switches exposed through UsedThreads and UsedDevices:
            /// skip makes GetNextCommand drop that thread's or device's later entries, and stop
            /// breaks into the debugger while was_stop is false.
            /// </summary>
            public class DebugItem
            {
                public string name;
                public bool was_stop;
                public bool skip;
                public bool stop;
            }

            private System.Collections.Generic.List<CommandItem> commands = new System.Collections.Generic.List<CommandItem>();
            /// <summary>
            /// Filled by Load with one entry per distinct thread id and per distinct device id;
            /// GetNextCommand indexes these maps directly with the ids it meets.
            /// </summary>
            private System.Collections.Generic.Dictionary<int, DebugItem> used_threads = new System.Collections.Generic.Dictionary<int, DebugItem>();
            private System.Collections.Generic.Dictionary<int, DebugItem> used_devices = new System.Collections.Generic.Dictionary<int, DebugItem>();
            public System.Collections.Generic.Dictionary<int, DebugItem> UsedThreads
            {
                get { return used_threads; }
            }
            public System.Collections.Generic.Dictionary<int, DebugItem> UsedDevices
            {
                get { return used_devices; }
            }

            public LogEvent OnLog;
            public CreateDevice OnCreateDevice;

            public bool BreakOnFirst;
            /// <summary>
            /// A zero-based index into commands; -1 never matches because indices start at 0.
            /// </summary>
            public int BreakOnLine = -1;

            /// <summary>
            /// Negative means no limit; otherwise a run stops once more than this many top-level
            /// commands have been started.
            /// </summary>
            public int MaxCommands = -1;
            /// <summary>
            /// Returns the current executed command.
            /// </summary>
            public int CurrentCommand
            {
                get
                {
                    // While a run is active and a command has been chosen, this is the number of
                    // log entries consumed so far; otherwise it is the loaded total.
                    return ThreadId != null && CurrentThread.lastCommand >= 0 ? total_commands : commands.Count;
                }
            }
            public int CountCommand
            {
                get
                {
                    return commands.Count;
                }
            }

            /// <summary>
            /// Breaks at the first consumed entry whose timestamp is at or after this value;
            /// was_time_break limits it to once per Play.
            /// </summary>
            public System.Nullable<System.DateTime> BreakOnTime;

            /// <summary>
            /// When set, a ParseException (including the one from DeviceFailure) does not end the
            /// run or the worker; the loop goes on.
            /// </summary>
            public bool IgnoreParseErrors;

            /// <summary>
            /// When set, Play creates a new Recorder and every replayed call is mirrored into it.
            /// </summary>
            public bool RewriteLast;
            /// <summary>
            /// Holds back per-command logging unless a read result sets has_good in the Analyze
            /// methods.
            /// </summary>
            public bool LoggingOnlyStrongEvents;

            private void Log(string text)
            {
                if (OnLog != null) OnLog(text);
            }
            private void LogFrm(string format, params object[] p)
            {
                Log(string.Format(format, p));
            }

            /// <summary>
            /// Formats archive results as one block per parameter, indented by four spaces. A lone
            /// ParametrValue is printed as an error with its quality. An ArrayList prints each
            /// entry's time, value and quality, on separate lines when there is more than one.
            /// has_good becomes true if any listed entry's quality is not 12, and any other vals
            /// type leaves the braces empty.
            /// </summary>
            private string AnalyzeParamArhVals(ParamValArh[] PVs, ref bool has_good)
            {
                has_good = false;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (ParamValArh PV in PVs)
                {
                    sb.Append("    ");
                    sb.Append(PV.NameP2);
                    sb.Append(" {");
                    bool _n = false;
                    // A device that returned nothing counts as a parse failure, which is also
                    // logged through the ParseException constructor.
                    if (PV.vals == null) throw new ParseException(this, string.Format("Возвращенный результат параметра чтения {0} не может быть NULL!", PV.NameP2));
                    if (PV.vals.GetType() == typeof(ParametrValue))
                    {
                        ParametrValue v = (ParametrValue)PV.vals;
                        sb.AppendFormat(" Ошибка {0}\t ({1})", v.Qualit.ToString(), SerialObbelix.Qualities.GetCommentQualities(v.Qualit));
                    }
                    else if (PV.vals.GetType() == typeof(System.Collections.ArrayList))
                    {
                        System.Collections.ArrayList arr = PV.vals as System.Collections.ArrayList;
                        foreach (var v in arr)
                        {
                            ParametrValue _v = (ParametrValue)v;
                            if (_v.Qualit != 12) has_good = true;
                            sb.AppendFormat("{4} {0}\t   {1}\t   {2}\t  ({3})", _v.Time, _v.Value ?? string.Empty, _v.Qualit, SerialObbelix.Qualities.GetCommentQualities(_v.Qualit), arr.Count > 1 ? "        \r\n" : string.Empty);
                            if (arr.Count > 1) _n = true;
                        }
                    }
                    if (_n) sb.Append("\r\n    ");
                    sb.Append(" }\r\n");
                }
                // Removes the trailing CRLF of the last block; an empty input leaves the builder
                // empty and this step is skipped.
                if (sb.Length > 0) sb.Remove(sb.Length - 2, 2);
                return sb.ToString();
            }

            /// <summary>
            /// Formats current-value results one per line. Quality 192 prints the value itself and
            /// leaves has_good untouched; any other quality prints its comment and sets has_good
            /// unless it is 12.
            /// </summary>
            private string AnalyzeParamVals(ParamVal[] PVs, ref bool has_good)
            {
                has_good = false;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (ParamVal PV in PVs)
                {
                    sb.Append("    ");
                    sb.Append(PV.NameP2);
                    sb.Append(" { ");
                    if (PV.val.Qualit == 192) sb.Append(PV.val.Value);
                    else
                    {
                        if (PV.val.Qualit != 12) has_good = true;
                        sb.Append(SerialObbelix.Qualities.GetCommentQualities(PV.val.Qualit));
                    }
                    sb.Append(" }\r\n");
                }
                if (sb.Length > 0) sb.Remove(sb.Length - 2, 2);
                return sb.ToString();
            }

            /// <summary>
            /// Builds parameter requests from every Param operand of the current command. Whichever
            /// array is non-null selects the format: archive entries need at least seven comma
            /// fields (start date, end date, five names) and current entries at least five (five
            /// names); fields past those are ignored. The chosen array is replaced with a new one
            /// sized to the operands, and the returned text lists each raw operand in parentheses
            /// for logging.
            /// </summary>
            private string ExtractParamVals(ref ParamVal[] PVs, ref ParamValArh[] APVs)
            {
                System.Text.StringBuilder ret = new System.Text.StringBuilder();
                ParamVal PV = null;
                ParamValArh APV = null;
                System.Collections.Generic.List<ParamVal> PVs_collection = new System.Collections.Generic.List<ParamVal>();
                System.Collections.Generic.List<ParamValArh> APVs_collection = new System.Collections.Generic.List<ParamValArh>();
                try
                {
                    string[] P_Arr = commands[CurrentThread.lastCommand].GetValues("Param");
                    foreach (string P in P_Arr)
                    {
                        ret.AppendFormat("({0}) ", P);
                        string[] sp = P.Split(',');
                        if (APVs != null)
                        {
                            if (sp.Length < 7) throw new System.Exception();
                            APV = new ParamValArh();
                        }
                        else
                        {
                            if (sp.Length < 5) throw new System.Exception();
                            PV = new ParamVal();
                        }

                        for (int i = 0; i < sp.Length; i++)
                        {
                            sp[i] = sp[i].Trim();
                            // A literal null becomes an empty string; for example "a, b, null, d,
                            // e" as a current request gives NameP1 "a", NameP2 "b", NameP3 "",
                            // NameP4 "d", NameP5 "e".
                            if (sp[i] == "null") sp[i] = string.Empty;
                            switch (i)
                            {
                                case 0:
                                    // Dates go through DateTime.Parse, so the accepted format
                                    // follows the current culture.
                                    if (APVs != null) APV.DateStart = System.DateTime.Parse(sp[i]);
                                    else PV.NameP1 = sp[i];
                                    break;
                                case 1:
                                    if (APVs != null) APV.DateEnd = System.DateTime.Parse(sp[i]);
                                    else PV.NameP2 = sp[i];
                                    break;
                                case 2:
                                    if (APVs != null) APV.NameP1 = sp[i];
                                    else PV.NameP3 = sp[i];
                                    break;
                                case 3:
                                    if (APVs != null) APV.NameP2 = sp[i];
                                    else PV.NameP4 = sp[i];
                                    break;
                                case 4:
                                    if (APVs != null) APV.NameP3 = sp[i];
                                    else PV.NameP5 = sp[i];
                                    break;
                                case 5:
                                    if (APVs != null) APV.NameP4 = sp[i];
                                    break;
                                case 6:
                                    if (APVs != null) APV.NameP5 = sp[i];
                                    break;
                            }
                        }

                        if (APVs != null) APVs_collection.Add(APV);
                        else PVs_collection.Add(PV);
                    }

                    if (APVs != null) APVs = APVs_collection.ToArray();
                    else PVs = PVs_collection.ToArray();

                    return ret.ToString();
                }
                catch
                {
                    // Every failure here (too few fields, a bad date, no current command) turns
                    // into the same ExecuteException, which stops the run or the worker.
                    throw new ExecuteException("Ошибка парсинга параметров задачи!");
                }
            }
            /// <summary>
            /// Drops the loaded commands and both debug maps; Load calls it before reading and
            /// again after a failed read, so a partly read log is never kept.
            /// </summary>
            private void Clear()
            {
                commands.Clear();
                used_threads.Clear();
                used_devices.Clear();
            }

            /// <summary>
            /// Reads a log in which each non-blank line holds fields separated by exactly two
            /// spaces: command name, timestamp, Thread&lt;id&gt;, then name&lt;value&gt; operands.
            /// Returns true with every line loaded, or false after logging the failing line number
            /// (blank lines are counted too) with the command list and debug maps left empty.
            /// </summary>
            public bool Load(string FileName)
            {
                Clear();
                try
                {
                    using System.IO.StreamReader f = new System.IO.StreamReader(FileName);
                    int string_val = 0;
                    try
                    {
                        while (!f.EndOfStream)
                        {
                            string s = f.ReadLine().Trim();
                            string_val++;
                            if (s.Length == 0) continue;
                            // Splitting on a double space lets single spaces appear inside values,
                            // such as the hex bytes in a Send or Recv operand.
                            string[] param = s.Split(new string[] { "  " }, System.StringSplitOptions.None);
                            if (param.Length < 3) throw new System.Exception("Число операторов меньше трех!");

                            CommandItem ci = new CommandItem(this);
                            ci.name = param[0].Trim();
                            if (string.IsNullOrEmpty(ci.name)) throw new System.Exception("Имя команды пустое!");
                            if (!System.DateTime.TryParse(param[1].Trim(), out ci.date)) throw new System.Exception("Ошибка чтения даты!");

                            // c is the number of operands after name and date that the command
                            // needs, Thread included; a line split into four fields gives 4 - 2 =
                            // 2, enough for Time or SwitchDevice but not for the parameter and
                            // protocol commands.
                            System.Func<int, bool> fv = c =>
                            {
                                if (param.Length - 2 < c) throw new System.Exception("Не совпадение числа операторов!");
                                return true;
                            };
                            switch (ci.name)
                            {
                                case CMD_Time:
                                case CMD_SwitchDevice:
                                    fv(2);
                                    break;
                                case CMD_CurrPars:
                                case CMD_ArhPar:
                                case CMD_ArhPars:
                                case CMD_CurrPar:
                                case CMD_Protocol:
                                    fv(3);
                                    break;
                                default: throw new System.Exception(string.Format("Неизвестная команда \"{0}\"", ci.name));
                            }

                            for (int i = 2; i < param.Length; i++)
                            {
                                param[i] = param[i].Trim();
                                int ind = param[i].IndexOf('<');
                                // '<' may not be the first character and must be followed by at
                                // least the closing '>'; for Thread<5> the '<' is at index 6 of 9,
                                // and the value is the text after it with the final '>' removed,
                                // giving 5.
                                if (ind < 1 || ind > param[i].Length - 2) throw new System.Exception(string.Format("Не найден открывающий тэг у {0} оператора!", ind));
                                if (param[i][param[i].Length - 1] != '>') throw new System.Exception(string.Format("Не найден закрывающий тэг у {0} оператора!", ind));
                                CommandItem.Param CP = new CommandItem.Param();
                                CP.name = param[i].Substring(0, ind).Trim();
                                if (string.IsNullOrEmpty(CP.name)) throw new System.Exception(string.Format("Пустое имя оператора {0}!", ind));
                                CP.value = param[i].Substring(ind + 1);
                                CP.value = CP.value.Remove(CP.value.Length - 1, 1);
                                // The first operand must be the thread id; it goes into thread and
                                // is not added to param_list.
                                if (i == 2)
                                {
                                    if (CP.name != "Thread") throw new System.Exception("Первый операнд описывает не поток!");
                                    if (!int.TryParse(CP.value, out ci.thread)) throw new System.Exception("Не удалось получить ID потока!");
                                }
                                else ci.param_list.Add(CP);
                            }

                            // Only SwitchDevice reads a device id; other commands keep device 0,
                            // which ToString leaves out.
                            if (ci.name == CMD_SwitchDevice)
                            {
                                if (!int.TryParse(ci.GetValue("Device"), out ci.device)) throw new System.Exception("Не удалось получить ID устройства!");
                                if (!used_devices.ContainsKey(ci.device)) used_devices.Add(ci.device, new DebugItem() { name = ModelDevice.DevName(ci.device) + " (" + ci.device + ")" });
                            }
                            if (!used_threads.ContainsKey(ci.thread)) used_threads.Add(ci.thread, new DebugItem() { name = "#" + ci.thread });
                            commands.Add(ci);
                        }
                        LogFrm("Успешно загруженно {0} команд.", commands.Count);
                        return true;
                    }
                    catch (System.Exception ex)
                    {
                        LogFrm("Ошибка чтения файла на {0} строчке. {1}", string_val, ex.Message);
                        Clear();
                    }
                }
                catch
                {
                    Log("Не удалось открыть файл для чтения.");
                }
                return false;
            }

            /// <summary>
            /// Finds, marks as executed and returns the index of the first unexecuted entry at or
            /// after CurrentThread.lastCommand, limited to the current log thread when
            /// current_thread is set. normal_command reports whether that entry is something other
            /// than Time or Protocol. For skip and stop checks, the thread and device are the
            /// entry's own for SwitchDevice, and otherwise ThreadId() and the current device's
            /// model. With nothing left it returns -1, or throws EofException when limited to the
            /// current thread.
            /// </summary>
            private int GetNextCommand(bool current_thread, out bool normal_command)
            {
                lock (this)
                {
                    int cur_th = current_thread ? CurrentThread.id : -1;
                    while (true)
                    {
                        normal_command = false;
                        // When a skip consumes entries, the found entry is dropped as well (it
                        // stays marked) and the scan restarts from the same start, so the next
                        // surviving entry is returned instead.
                        bool need_seek = false;
                        for (int c = CurrentThread.lastCommand; c < commands.Count; c++)
                        {
                            if (!commands[c].executed && (cur_th < 0 || commands[c].thread == cur_th))
                            {
                                commands[c].executed = true;
                                total_commands++;
                                bool another_th = commands[c].name == CMD_SwitchDevice;
                                normal_command = commands[c].name != CMD_Time && commands[c].name != CMD_Protocol;
                                int cid = another_th ? commands[c].thread : ThreadId();
                                int did = another_th ? commands[c].device : CurrentDevice != null ? CurrentDevice.Model : -1;
                                if (cid > 0)
                                {
                                    if (used_threads[cid].skip)
                                    {
                                        // Skipping a thread consumes all of its later entries at
                                        // once; they still count in total_commands.
                                        for (int i = c + 1; i < commands.Count; i++) if (commands[i].thread == cid)
                                            {
                                                commands[i].executed = true;
                                                total_commands++;
                                            }
                                        need_seek = true; // потоку пришел конец (на самом деле конец не пришел, но в журнале он почти equals)
                                    }
                                    if (did > 0 && used_devices[did].skip)
                                    {
                                        // Skipping a device consumes this thread's entries only up
                                        // to its next SwitchDevice, so work on another device in
                                        // the same thread still runs.
                                        for (int i = c + 1; i < commands.Count; i++) if (commands[i].thread == cid)
                                            {
                                                if (commands[i].name == CMD_SwitchDevice) break;
                                                commands[i].executed = true;
                                                total_commands++;
                                            }
                                        need_seek = true; // устройству пришел конец
                                    }
                                }
                                if (need_seek) break;

                                bool do_break = !was_time_break && BreakOnTime.HasValue && commands[c].date >= BreakOnTime.Value;
                                if (do_break) was_time_break = true;

                                // Other break conditions: the index equals BreakOnLine, the scan
                                // began at 0 with BreakOnFirst set, or the thread's or device's
                                // stop flag is on while its was_stop is false.
                                do_break = do_break || c == BreakOnLine || CurrentThread.lastCommand == 0 && BreakOnFirst ||
                                    cid > 0 && !used_threads[cid].was_stop && used_threads[cid].stop ||
                                    did > 0 && !used_devices[did].was_stop && used_devices[did].stop;
                                if (do_break) System.Diagnostics.Debugger.Break();

                                return c;
                            }
                        }
                        if (!need_seek) break;
                    }
                }
                // Reached after the lock is released, once no matching entry remained.
                if (current_thread) throw new EofException();
                return -1;
            }
            /// <summary>
            /// Hands a consumed entry back: clears its executed flag, undoes the count, then throws
            /// ParseException so the current top-level command ends. Time and Protocol call it when
            /// the thread's next entry is a new top-level command, meaning the log shows the
            /// device's work ending while the replayed device still asks for time or port data; a
            /// later scan picks the returned entry up again.
            /// </summary>
            public void DeviceFailure(int cmd_index, string msg)
            {
                lock (this)
                {
                    total_commands--;
                    commands[cmd_index].executed = false;
                }
                throw new ParseException(this, msg);
            }

            private int total_commands;
            private bool was_time_break;

            /// <summary>
            /// Replay does not wait for the requested time; each call sleeps one millisecond.
            /// </summary>
            public override void Sleep(int ms)
            {
                System.Threading.Thread.Sleep(1);
            }

            /// <summary>
            /// Outside a run (ThreadId null), dt is passed through. During a run, the current
            /// thread's next entry must be a Time command, and its logged time replaces the real
            /// clock. A top-level entry in that place goes to DeviceFailure, and any other entry
            /// ends in ExecuteException.
            /// </summary>
            public override System.DateTime Time(System.DateTime dt)
            {
                if (ThreadId == null) return dt;
                bool normal_command;
                int cmd_id = GetNextCommand(true, out normal_command);
                if (normal_command) DeviceFailure(cmd_id, "Вылет устройства при чтении времени!");
                if (commands[cmd_id].name != CMD_Time) throw new ExecuteException("Wait time command fail.");
                System.DateTime ret = System.DateTime.Parse(commands[cmd_id].GetValue("Time"));
                if (last_recorder != null) last_recorder.Time(ret);
                return ret;
            }
            public override void SwitchDevice(DeviceBase device)
            {
                if (last_recorder != null) last_recorder.SwitchDevice(device);
                // GetNextCommand reads this device's Model as the device for skip and stop checks
                // of non-switch entries.
                CurrentDevice = device;
            }
            public override void CurrPar(ParamVal PV)
            {
                if (last_recorder != null) last_recorder.CurrPar(PV);
                // The recorder gets the request before the device fills in the answer.
                PV.val = CheckDevice().GetCurrPar(PV.NameP1, PV.NameP2, PV.NameP3, PV.NameP4, PV.NameP5);
            }
            public override void CurrPars(ParamVal[] PVs)
            {
                if (last_recorder != null) last_recorder.CurrPars(PVs);
                CheckDevice().GetCurrPars(PVs);
            }
            public override void ArhPar(ParamValArh PV)
            {
                if (last_recorder != null) last_recorder.ArhPar(PV);
                PV.vals = CheckDevice().GetArhPar(PV.NameP1, PV.NameP2, PV.NameP3, PV.NameP4, PV.NameP5, PV.DateStart, PV.DateEnd);
            }
            public override void ArhPars(ParamValArh[] PVs)
            {
                if (last_recorder != null) last_recorder.ArhPars(PVs);
                CheckDevice().GetArhPars(PVs);
            }
            /// <summary>
            /// Checks the bytes a device sends against the current thread's next Protocol entry and
            /// returns the logged reply instead of using a port. Send must match exactly as
            /// uppercase hex pairs separated by single spaces; for example {0x01, 0xA2} becomes "01
            /// A2".
            /// </summary>
            public override byte[] Protocol(byte[] send, byte[] recv)
            {
                if (ThreadId == null) return recv;
                bool normal_command;
                int cmd_id = GetNextCommand(true, out normal_command);
                if (normal_command) DeviceFailure(cmd_id, "Вылет устройства при работе с портом!");
                if (commands[cmd_id].name != CMD_Protocol) throw new ExecuteException("Wait protocol command fail.");

                bool success = false;
                string b_send = commands[cmd_id].GetValue("Send", out success);
                if (!success) throw new ExecuteException("Send param need.");
                string b_recv = commands[cmd_id].GetValue("Recv", out success);
                if (!success) throw new ExecuteException("Recv param need.");

                string s = System.BitConverter.ToString(send).Replace('-', ' ');
                if (s != b_send) throw new ExecuteException("Desynchronization, buffers not equals.");
                // A logged reply of null replays as no answer; with a recorder active, its
                // Protocol result is returned instead.
                if (b_recv == "null") return last_recorder != null ? last_recorder.Protocol(send, null) : null;
                // Reply tokens are parsed as base-16 bytes, and runs of spaces are ignored; a
                // token that is not hex makes Convert.ToByte throw FormatException.
                string[] recv_arr = b_recv.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                byte[] ret = new byte[recv_arr.Length];
                for (int i = 0; i < recv_arr.Length; i++) ret[i] = System.Convert.ToByte(recv_arr[i], 16);
                if (last_recorder != null) last_recorder.Protocol(send, ret);
                return ret;
            }

            /// <summary>
            /// Ignores the given connector and returns a new VirtualSerial, so every device created
            /// during replay sends through the log.
            /// </summary>
            public override SerialTepl.IConnectorSerial FilterSerial(SerialTepl.IConnectorSerial serial)
            {
                VirtualSerial vs = new VirtualSerial(this);
                return vs;
            }

            /// <summary>
            /// Connector that never opens a port: Connect, Close and SetConfig only store state,
            /// the DTR and RTS setters do nothing, and SendArray routes each request through
            /// Player.Protocol.
            /// </summary>
            private class VirtualSerial : SerialTepl.IConnectorSerial
            {
                private Player owner;

                public bool Connect(object ConInf)
                {
                    Connected = true;
                    return true;
                }
                public void Close()
                {
                    Connected = false;
                }
                public bool SetConfig(object ConfigInfo)
                {
                    t_conf = ConfigInfo;
                    return true;
                }
                public object GetConfig()
                {
                    return t_conf;
                }

                public bool Connected { get; private set; }
                public int BefoTime { get { return b_time; } set { b_time = value; } }
                public int AfteTime { get { return a_time; } set { a_time = value; } }
                public int MaxRepeat { get { return m_repeat; } set { m_repeat = value; } }

                public SerialTepl.SerialBytes InfoSendBytes { get; set; }
                public SerialTepl.SerialBytes InfoGetBytes { get; set; }

                public SerialTepl.FindEnd FindE { get; set; }

                public bool DTR { set { } }
                public bool RTS { set { } }

                public ReaderTepl.EventsHistory History { get; set; }

                private int a_time = 50, b_time = 3000, m_repeat = 3;
                /// <summary>
                /// Returned by GetConfig until SetConfig replaces it.
                /// </summary>
                private object t_conf = new SerialObbelix.RS232Info(1, 9600, "1", "None", 8);

                public VirtualSerial(Player owner)
                {
                    this.owner = owner;
                }

                public byte[] SendArray(byte[] OutBytes)
                {
                    return SendArray(OutBytes, null);
                }
                public byte[] SendArray(byte[] OutBytes, object readparam)
                {
                    // The byte hooks fire only for non-empty arrays, so a null reply does not
                    // raise InfoGetBytes.
                    if (HasData(OutBytes) && InfoSendBytes != null) InfoSendBytes(OutBytes);
                    byte[] ret = owner.Protocol(OutBytes, null);
                    if (HasData(ret) && InfoGetBytes != null) InfoGetBytes(ret);
                    return ret;
                }
                private static bool HasData(byte[] data)
                {
                    return data != null && data.Length > 0;
                }
            }

            /// <summary>
            /// Shared stop request that Play checks between commands; a command already running is
            /// finished first.
            /// </summary>
            public class Cancel
            {
                public bool flag;
            }

            private Recorder last_recorder;
            /// <summary>
            /// Multi-threaded replay that returns once a worker has been started for each log
            /// thread. afterProc runs on a background monitor thread after all workers end and
            /// FinalizeEmulation has run.
            /// </summary>
            public void Play(Cancel cn, System.Action afterProc)
            {
                if (afterProc == null) throw new System.ArgumentNullException("afterProc");
                if (OnCreateDevice == null) throw new System.InvalidOperationException("Create device event is null.");

                var localThreads = new System.Collections.Generic.Dictionary<int, System.Threading.Thread>();
                threads.Clear();
                foreach (CommandItem c in commands) c.executed = false;
                int executed_commands = 0;
                total_commands = 0;
                was_time_break = false;
                // Maps the calling OS thread to the log thread it serves by searching
                // localThreads; any other thread, such as the caller of Play, gets -1.
                ThreadId = () =>
                {
                    lock (localThreads)
                        foreach (int j in localThreads.Keys)
                            if (localThreads[j] == System.Threading.Thread.CurrentThread)
                                return j;
                    return -1;
                };
                if (RewriteLast) last_recorder = new Recorder("Logs\\emu_last.txt", ThreadId);
                Log("Запуск в режиме MT...");

                // performEvent makes the loop start one worker at a time: each worker signals
                // after it has claimed a log thread or found nothing, and commandPerformed tells
                // which of the two happened.
                System.Threading.AutoResetEvent performEvent = new System.Threading.AutoResetEvent(false);
                System.Threading.ThreadStart ts = null;
                bool commandPerformed = false;
                while (true)
                {
                    // One ThreadStart is built and reused for every worker, so all workers share
                    // the captured locals.
                    if (ts == null)
                        ts = new System.Threading.ThreadStart(() =>
                        {
                            int c;
                            bool normal_command;
                            lock (this)
                            {
                                while (true)
                                {
                                    c = GetNextCommand(false, out normal_command);
                                    commandPerformed = c >= 0;
                                    if (!commandPerformed) break;
                                    CommandItem ci = commands[c];
                                    lock (localThreads)
                                    {
                                        // The found entry belongs to a log thread that already has
                                        // a worker, so it is handed back and lastCommand moves one
                                        // past it to search for an entry of an unclaimed thread.
                                        if (localThreads.ContainsKey(ci.thread))
                                        {
                                            total_commands--;
                                            ci.executed = false;
                                            CurrentThread.lastCommand++;
                                            continue;
                                        }
                                        localThreads.Add(ci.thread, System.Threading.Thread.CurrentThread);
                                        CurrentThread.lastCommand = c;
                                    }
                                    break;
                                }
                            }
                            try
                            {
                                // The finally signals the starter loop whether or not this worker
                                // goes on, so Play is not left waiting; a worker that found
                                // nothing, or saw cancellation, exits here.
                                if (!commandPerformed || cn.flag) return;
                            }
                            finally
                            {
                                performEvent.Set();
                            }
                            // Runs the current top-level command, then fetches the same log
                            // thread's next one; when the thread has none left, the fetch throws
                            // EofException, which is logged and ends the worker.
                            do
                            {
                                try
                                {
                                    // executed_commands is shared by all workers, so once the
                                    // limit is passed each worker stops at its next iteration.
                                    if (MaxCommands >= 0 && System.Threading.Interlocked.Increment(ref executed_commands) > MaxCommands) break;
                                    ExecuteCurrentCommand();
                                    CurrentThread.lastCommand = GetNextCommand(true, out normal_command);
                                }
                                catch (EofException ex)
                                {
                                    LogFrm("{0} Предупреждение! Обнаружен не ожидаемый конец! {1}", commands[CurrentThread.lastCommand], ex.Message);
                                    break;
                                }
                                catch (ExecuteException ex)
                                {
                                    LogFrm("{0} Ошибка интерпретации команд! {1}", commands[CurrentThread.lastCommand], ex.Message);
                                    break;
                                }
                                catch (System.Exception ex)
                                {
                                    // continue only re-tests the loop condition, without fetching
                                    // a new command index.
                                    if (ex is ParseException && IgnoreParseErrors) continue;
                                    LogFrm("{0} Не обработанное исключение \"{1}\".\r\nСообщение: {2}\r\nСтек:\r\n{3}", commands[CurrentThread.lastCommand], ex.GetType().FullName, ex.Message, ex.StackTrace);
                                    break;
                                }
                            } while (CurrentThread.lastCommand > 0 && !cn.flag);
                        });
                    // Start a worker and wait until it has claimed a log thread or found none; the
                    // loop ends after a worker finds no command left.
                    new System.Threading.Thread(ts).Start();
                    performEvent.WaitOne();
                    if (!commandPerformed) break;
                    commandPerformed = false;
                }
                Log("Все потоки запущены.");
                System.Threading.Thread.Sleep(1);
                // Polls every 200 ms until no worker is alive, then ends the run and calls
                // afterProc on this monitor thread.
                new System.Threading.Thread(() =>
                {
                    while (true)
                    {
                        bool any_thread_alive = false;
                        lock (this)
                        {
                            foreach (int j in localThreads.Keys)
                                if (localThreads[j].IsAlive)
                                {
                                    any_thread_alive = true;
                                    break;
                                }
                        }
                        if (!any_thread_alive) break;
                        System.Threading.Thread.Sleep(200);
                    }
                    FinalizeEmulation();
                    afterProc();
                }).Start();
            }
            /// <summary>
            /// Runs the whole log on the calling thread in file order. ThreadId reports the log
            /// thread of the top-level command being run, so the device's Time and Protocol calls
            /// consume later entries of that thread and pass over entries of other threads, which
            /// stay for later scans.
            /// </summary>
            public void Play(Cancel cn)
            {
                if (OnCreateDevice == null) throw new System.InvalidOperationException("Create device event is null.");

                threads.Clear();
                foreach (CommandItem c in commands) c.executed = false;
                int executed_commands = 0, cur_thread = -1;
                total_commands = 0;
                was_time_break = false;
                if (RewriteLast) last_recorder = new Recorder("Logs\\emu_last.txt", () => cur_thread);
                Log("Запуск...");
                ThreadId = () =>
                {
                    return cur_thread;
                };
                // c is the scan start; it has no increment because GetNextCommand skips executed
                // entries and -1 ends the loop.
                for (int c = 0; c < commands.Count; )
                {
                    try
                    {
                        if (cn.flag) break;
                        CurrentThread.lastCommand = c;
                        bool normal_command;
                        c = GetNextCommand(false, out normal_command);
                        if (c < 0) break;
                        cur_thread = commands[c].thread;
                        if (MaxCommands >= 0 && ++executed_commands > MaxCommands) break;
                        CurrentThread.lastCommand = c;
                        ExecuteCurrentCommand();
                    }
                    catch (EofException ex)
                    {
                        // An unexpected end is logged but does not stop the run; the next
                        // top-level command is tried.
                        LogFrm("{0} Предупреждение! Обнаружен не ожидаемый конец! {1}", commands[c], ex.Message);
                    }
                    catch (ExecuteException ex)
                    {
                        LogFrm("{0} Ошибка интерпретации команд! {1}", commands[c], ex.Message);
                        break;
                    }
                    catch (System.Exception ex)
                    {
                        // continue keeps c, so the next scan resumes at the failed command and can
                        // find the entry DeviceFailure handed back.
                        if (ex is ParseException && IgnoreParseErrors) continue;
                        LogFrm("{0} Не обработанное исключение \"{1}\".\r\nСообщение: {2}\r\nСтек:\r\n{3}", commands[c], ex.GetType().FullName, ex.Message, ex.StackTrace);
                        break;
                    }
                }
                FinalizeEmulation();
            }

            /// <summary>
            /// Runs the top-level command at CurrentThread.lastCommand. Time and Protocol entries
            /// are meant to be consumed from inside device calls, so meeting one here raises
            /// ExecuteException. SwitchDevice builds a device on a new VirtualSerial through
            /// OnCreateDevice, and the four parameter commands go through processParams.
            /// </summary>
            private void ExecuteCurrentCommand()
            {
                // is_curr picks current or archive reads, and is_multi picks the batch call; the
                // single calls use only the first parsed parameter. The one-element array only
                // marks which kind ExtractParamVals should fill, and ExtractParamVals replaces it.
                System.Action<bool, bool> processParams = (is_curr, is_multi) =>
                {
                    bool has_good = false;
                    ParamVal[] PVs = null;
                    ParamValArh[] APVs = null;
                    string[] param = new string[] { string.Empty, string.Empty };
                    if (is_curr) PVs = new ParamVal[1];
                    else APVs = new ParamValArh[1];
                    param[0] = ExtractParamVals(ref PVs, ref APVs);
                    if (!LoggingOnlyStrongEvents) LogFrm("\r\n  {1}, Param {0}", param[0], commands[CurrentThread.lastCommand]);

                    if (is_curr)
                    {
                        if (is_multi) CurrPars(PVs);
                        else CurrPar(PVs[0]);
                        param[1] = AnalyzeParamVals(PVs, ref has_good);
                    }
                    else
                    {
                        if (is_multi) ArhPars(APVs);
                        else ArhPar(APVs[0]);
                        param[1] = AnalyzeParamArhVals(APVs, ref has_good);
                    }

                    // With LoggingOnlyStrongEvents, the header is written only when has_good is
                    // set, after the read; otherwise Log is called with null.
                    if (!LoggingOnlyStrongEvents || has_good)
                    {
                        if (LoggingOnlyStrongEvents && has_good) LogFrm("\r\n  {1}, Param {0}", param[0], commands[CurrentThread.lastCommand]);
                        Log(param[1]);
                    }
                    else Log(null);
                };

                SerialTepl.IConnectorSerial VS;
                DeviceBase device;
                switch (commands[CurrentThread.lastCommand].name)
                {
                    case CMD_Time:
                    case CMD_Protocol:
                        throw new ExecuteException("Команда времени или протокола не может выполняться в основном цикле!");
                    case CMD_SwitchDevice:
                        VS = FilterSerial(null);
                        device = OnCreateDevice(commands[CurrentThread.lastCommand].device, VS);
                        if (device == null) throw new ExecuteException("Не удалось создать устройство!");
                        // Model and port are set after creation, so the device carries the logged
                        // model and the virtual connector whatever the factory set.
                        device.Model = commands[CurrentThread.lastCommand].device;
                        device.ComPort = VS;
                        SwitchDevice(device);
                        if (!LoggingOnlyStrongEvents) LogFrm("\r\n  {0}", commands[CurrentThread.lastCommand]);
                        break;
                    case CMD_CurrPar: processParams(true, false); break;
                    case CMD_CurrPars: processParams(true, true); break;
                    case CMD_ArhPar: processParams(false, false); break;
                    case CMD_ArhPars: processParams(false, true); break;
                    default: LogFrm("{0} Не обработана", commands[CurrentThread.lastCommand]); break;
                }
            }
            /// <summary>
            /// Ends a run; with ThreadId null, Time and Protocol pass values through and
            /// CurrentCommand reports the loaded count. The reported total includes entries
            /// consumed by skips.
            /// </summary>
            private void FinalizeEmulation()
            {
                threads.Clear();
                ThreadId = null;
                last_recorder = null;
                LogFrm("\r\nГотово. Обработанно {0} комманд...", total_commands);
            }
        }
    }
}
