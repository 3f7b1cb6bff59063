/*
 * Reads commands from standard input, one per line, drives an AccountConfigController with them
 * and prints every result and failure to standard output. Main applies its Name=value arguments
 * through SetConfig first. It then builds the window and web view, wires the store-list handlers,
 * event listeners, logger and GACS timers, and installs HostContext before it starts reading.
 * Split breaks each line into words, hostCommands checks the argument count, and Run dispatches
 * the command, passing any other word to CallBridge. Calls that wait on the page go through
 * Background. pageCalled is reset before each command and set by any page script call, which paces
 * the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using AccountConfig;
using AccountConfig.GACS;
using AccountConfigLib;
using CtxUtils.CLI;
using Dazzle;
using Dazzle.BaseClassLibrary;
using Dazzle.Browsers;
using Dazzle.Model;
using Newtonsoft.Json;
using Shared;
using UpdaterServiceUtility.Models;
using UtilityDotNet;

namespace AccountConfigHost
{
    /// <summary>
    /// The host's part: builds the host window, web view and store list from the stand-ins, creates
    /// the real controller, answers its handlers and runs one command a line from standard input
    /// (README.md lists them). Arguments Name=value set Config settings before anything starts.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Set from the web view's ScriptCalled handler on whatever thread makes the call, and
        /// reset by the read loop before each command, so a set flag means the current command
        /// reached the page.
        /// </summary>
        private static readonly ManualResetEventSlim pageCalled = new ManualResetEventSlim();

        // The host's commands and how many arguments each takes (receiver takes a fourth, optional
        // one); any other word names a bridge method.
        private static readonly Dictionary<string, int> hostCommands = new Dictionary<string, int>
        {
            { "receiver", 3 }, { "event", 2 }, { "addwithoutui", 1 }, { "initdata", 0 }, { "refresh", 2 },
            { "gacsdiscovery", 2 }, { "networklocation", 1 }, { "migrate", 2 }, { "migrationcheck", 0 },
            { "postauth", 1 }, { "set", 2 }, { "store", 3 }, { "stores", 0 }, { "addaccountflow", 0 }, { "view", 1 }, { "quit", 0 }
        };

        /// <summary>
        /// Names that SendEvent accepts, each mapped to the type its JSON is deserialized into;
        /// "Exit" takes a plain EventArgs, so an empty object {} is enough.
        /// </summary>
        private static readonly Dictionary<string, Type> eventTypes = new Dictionary<string, Type>
        {
            { "AddStore", typeof(AddStoreArgs) }, { "AddAccountFlowFinished", typeof(AddAccountFlowFinishedEventArgs) },
            { "LoginFinished", typeof(LoginFinishedEventArgs) }, { "StoreDeletion", typeof(StoreDeletionEventArgs) }, { "Exit", typeof(EventArgs) }
        };

        /// <summary>
        /// Both fields are set once in Main before the read loop, and Run, CallBridge and Quit read
        /// them.
        /// </summary>
        private static AccountConfigController controller;
        private static HostWebView webView;

        public static void Main(string[] args)
        {
            // Each argument is split at its first '=' only, so "Name=a=b" sets Name to "a=b"; an
            // argument with no '=' passes the empty string as the value.
            foreach (string setting in args)
            {
                string[] nameAndValue = setting.Split('=', 2);
                SetConfig(nameAndValue[0], nameAndValue.Length > 1 ? nameAndValue[1] : string.Empty);
            }

            HostWindow window = new HostWindow(Console.Out);
            webView = new HostWebView(Console.Out);
            // Any script call from the controller signals pageCalled and ends the loop's wait
            // early.
            webView.ScriptCalled += (name, callArgs) => pageCalled.Set();
            controller = new AccountConfigController(window, webView, webView);
            StoreListHandlers.Subscribe(controller);
            // Each listener casts the event args to the type it expects and prints the Timestamp
            // in the "s" pattern, a sortable yyyy-MM-ddTHH:mm:ss form.
            EventManager.Register("AddAccountWindowDisplayed", (s, e) => Console.WriteLine("host: AddAccountWindowDisplayed at " + ((AddAccountWindowDisplayedEventArgs)e).Timestamp.ToString("s")));
            EventManager.Register("AddAccountFlowStarted", (s, e) => Console.WriteLine("host: AddAccountFlowStarted at " + ((AddAccountFlowStartedEventArgs)e).Timestamp.ToString("s")));
            CtxUtilsLoggerCLI.RegisterLoggerDelegate(new SimpleLoggerDelegate());
            // The store list is handed to GacsHandler before the settings fetch and timers start.
            GacsHandler.Register(GlobalState.Instance.Providers);
            GacsHandler.FetchSettingsAndStartTimers();

            // Set on the reading thread only after setup, so awaits begun by later commands on
            // this thread resume through HostContext on the thread pool and never wait for the
            // blocked read loop.
            SynchronizationContext.SetSynchronizationContext(new HostContext());
            string line;
            // ReadLine returns null at the end of input, which ends Main without calling Quit, so
            // the controller is not disposed on that path.
            while ((line = Console.ReadLine()) != null)
            {
                // Taken before the try so the catch can name the command even when Split throws,
                // for example on a malformed quoted word; Split's own first word then replaces it.
                string command = line.Trim().Split(' ')[0];
                // Clearing the flag here means the final wait only counts page calls that this
                // command made.
                pageCalled.Reset();
                try
                {
                    List<string> words = Split(line);
                    // A blank line continues straight to the next read and skips the wait.
                    if (words.Count == 0)
                    {
                        continue;
                    }
                    command = words[0];
                    string[] commandArgs = words.Skip(1).ToArray();
                    // Only host commands are counted here, so "refresh id" prints "refresh: takes
                    // 2 argument(s), got 1"; receiver passes with either 3 or 4 arguments, and
                    // CallBridge checks bridge method counts itself.
                    if (hostCommands.TryGetValue(command, out int count) && count != commandArgs.Length && !(command == "receiver" && commandArgs.Length == 4))
                    {
                        Console.WriteLine(command + ": takes " + count + " argument(s), got " + commandArgs.Length);
                        continue;
                    }
                    // quit is handled here rather than in Run because it has to return from Main;
                    // returning also skips the wait.
                    if (command == "quit")
                    {
                        Quit();
                        return;
                    }
                    Run(command, commandArgs);
                }
                catch (Exception e)
                {
                    // Only synchronous throws land here; Background tasks and HostContext posts
                    // print their own failures.
                    Console.WriteLine(command + " threw " + Describe(e));
                }
                // A short wait for the page's next call, so that piped input runs in order.
                pageCalled.Wait(1000);
            }
        }

        private static void Run(string command, string[] args)
        {
            switch (command)
            {
                case "receiver":
                    // The second word is processed first, the optional fourth word then sets the
                    // static certCommonName, and only after that does HandleConfigCRResponse run
                    // with the numeric first word and the third word.
                    controller.ProcessAccountInfoFromReceiver(args[1]);
                    if (args.Length > 3)
                    {
                        // The certificate's common name, which the host sets for a certificate warning.
                        AccountConfigController.certCommonName = args[3];
                    }
                    // A non-numeric first word makes int.Parse throw, and Main prints "receiver
                    // threw FormatException: ...".
                    controller.HandleConfigCRResponse(int.Parse(args[0]), args[2]);
                    break;
                case "event":
                    SendEvent(args[0], args[1]);
                    break;
                case "addwithoutui":
                    AccountConfigController.ConfigureNewAccountWithoutUI(args[0]);
                    break;
                case "initdata":
                    Console.WriteLine("initdata: " + JsonConvert.SerializeObject(controller.GetAccountConfigInitData()));
                    break;
                case "refresh":
                    // The sender is null and AllowCredUi is true; the id and discovery URL come
                    // straight from the two words.
                    Background("refresh " + args[0], () => controller.StartDiscoveryRefresh(null, new GetRefreshDiscoveryDocEventArgs { Id = args[0], DiscoveryUrl = args[1], AllowCredUi = true }));
                    break;
                case "gacsdiscovery":
                    // Serializing the result to JSON lets objects print as one line after the
                    // label.
                    Background("gacsdiscovery " + args[0], () => JsonConvert.SerializeObject(controller.PerformGACSDiscovery(args[0], args[1])));
                    break;
                case "networklocation":
                    Background("networklocation " + args[0], () => JsonConvert.SerializeObject(controller.GetNetworkLocation(args[0])));
                    break;
                case "migrate":
                    // Runs on the reading thread against the global store list, so the loop waits
                    // until the migration call returns.
                    controller.MigrateAccountFromWebToNative(GlobalState.Instance, args[0], args[1]);
                    break;
                case "migrationcheck":
                    controller.GetAccountMigrationInstance().StartAccountMigrationWorkFlow(GlobalState.Instance.Providers, GlobalState.Instance.CurrentProvider);
                    break;
                case "postauth":
                    // Split keeps a JSON object as one raw word, which is deserialized here into
                    // the IPC message before the post-auth call.
                    GacsIpcMessage message = JsonConvert.DeserializeObject<GacsIpcMessage>(args[0]);
                    Console.WriteLine("postauth: " + new PostAuthCallImpl(new CWAHelper()).makePostAuthCall(message));
                    break;
                case "set":
                    SetConfig(args[0], args[1]);
                    break;
                case "store":
                    SetStore(args[0], args[1], args[2]);
                    break;
                case "stores":
                    PrintStores();
                    break;
                case "addaccountflow":
                    controller.StartAddAccountFlow();
                    break;
                case "view":
                    controller.SwitchView(args[0]);
                    break;
                default:
                    // Every hostCommands name except quit has its own case above, so only other
                    // words reach this branch.
                    CallBridge(command, args);
                    break;
            }
        }

        /// <summary>
        /// Calls the public method of that name on the object registered as accountConfigNative,
        /// as page script does.
        /// </summary>
        private static void CallBridge(string name, string[] args)
        {
            // DeclaredOnly limits the search to methods declared by the object's own class, so
            // inherited members such as ToString cannot be called this way.
            object bridge = webView.ScriptObjects["accountConfigNative"];
            MethodInfo[] methods = bridge.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).Where(m => m.Name == name).ToArray();
            if (methods.Length == 0)
            {
                Console.WriteLine(name + ": unknown command");
                return;
            }
            // Overloads are matched only by parameter count and the first match wins; every
            // argument is passed as a string, so a method with a non-string parameter makes Invoke
            // throw, and Main reports it.
            MethodInfo method = methods.FirstOrDefault(m => m.GetParameters().Length == args.Length);
            if (method == null)
            {
                // When several overloads exist, the message gives the parameter count of the first
                // one found.
                Console.WriteLine(name + ": takes " + methods[0].GetParameters().Length + " argument(s), got " + args.Length);
                return;
            }
            // A throw inside the method arrives wrapped in TargetInvocationException, which
            // Describe unwraps; any return value is discarded.
            method.Invoke(bridge, args);
        }

        /// <summary>
        /// Runs a call that blocks until the page answers and prints its result when it comes.
        /// </summary>
        private static void Background(string label, Func<string> call)
        {
            // The read loop continues at once, so a result can print after the output of later
            // commands, and the label tells which call it belongs to.
            Task.Run(() =>
            {
                try
                {
                    // A null result prints as the label followed by ": " and nothing else.
                    Console.WriteLine(label + ": " + call());
                }
                catch (Exception e)
                {
                    Console.WriteLine(label + " threw " + Describe(e));
                }
            });
        }

        private static void SendEvent(string name, string json)
        {
            // An unknown name lists every known name in the message.
            if (!eventTypes.TryGetValue(name, out Type type))
            {
                Console.WriteLine("event: unknown event " + name + " (" + string.Join(", ", eventTypes.Keys) + ")");
                return;
            }
            // The literal JSON "null" gives null args, which are still sent.
            EventArgs args = (EventArgs)JsonConvert.DeserializeObject(json, type);
            if (args is AddStoreArgs addStore)
            {
                // A delegate cannot come from JSON, so the callback is set after deserializing and
                // prints the answer with its id.
                addStore.callback = (id, response) => Console.WriteLine("event AddStore answered: " + id + " " + response);
            }
            // The event is sent with a null sender.
            EventManager.SendEvent(name, null, args);
        }

        /// <summary>
        /// A Config setting, or else a setting of the store list (GacsConfiguredServiceRecordId: the
        /// store whose app-configuration settings are used, which the registry records on Windows).
        /// </summary>
        private static void SetConfig(string name, string value)
        {
            // Config properties are static, so target stays null for them; Config wins when both
            // classes declare the name, and the lookup is case-sensitive.
            object target = null;
            PropertyInfo setting = typeof(Config).GetProperty(name, BindingFlags.Public | BindingFlags.Static);
            if (setting == null)
            {
                target = GlobalState.Instance;
                setting = typeof(GlobalState).GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            }
            if (setting == null)
            {
                Console.WriteLine("set: no setting " + name);
                return;
            }
            // The text is converted to the property's type, so "true" for a bool? property stores
            // true.
            setting.SetValue(target, ChangeType(value, setting.PropertyType));
            // The value is read back after setting, so the printed text shows what the property
            // now holds.
            Console.WriteLine("set: " + name + " = " + setting.GetValue(target));
        }

        /// <summary>
        /// A settable property of a listed store, found by its service record id.
        /// </summary>
        private static void SetStore(string serviceRecordId, string name, string value)
        {
            // An unknown id leaves store null, and the ?. makes property null, so a missing store
            // and a missing property give the same message.
            StoreProvider store = GlobalState.Instance.FindByServiceRecordId(serviceRecordId);
            PropertyInfo property = store?.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            // CanWrite is checked so that a read-only property is reported rather than making
            // SetValue throw.
            if (property == null || !property.CanWrite)
            {
                Console.WriteLine("store: no store " + serviceRecordId + " with a settable " + name);
                return;
            }
            property.SetValue(store, ChangeType(value, property.PropertyType));
            Console.WriteLine("store: " + store + " " + name + " = " + property.GetValue(store));
        }

        /// <summary>
        /// The value as the type, or as the type a nullable one holds.
        /// </summary>
        private static object ChangeType(string value, Type type)
        {
            // A nullable property converts to its underlying type, so "5" for int? gives a boxed
            // int 5, which SetValue accepts.
            return Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type);
        }

        private static void PrintStores()
        {
            // The count and the lines are printed from one copied list, so they agree even if the
            // list changes meanwhile.
            List<IProvider> stores = GlobalState.Instance.Providers.ToList();
            Console.WriteLine("stores: " + stores.Count);
            foreach (IProvider store in stores)
            {
                // "* " marks the store that is the same object as CurrentProvider.
                Console.WriteLine((store == GlobalState.Instance.CurrentProvider ? "* " : "  ") + store.ServiceRecordId + " " + store.StoreType + " " + store
                    + " cloud=" + store.IsCloudAccount() + " disabledByGACS=" + store.GetDisabledByGACS() + " allow=" + store.GetStoreAdditionAllowType()
                    + " public=" + store.GetPublicGACSSettingsEndpoint() + " private=" + store.GetPrivateGACSSettingsEndpoint());
            }
        }

        private static void Quit()
        {
            try
            {
                // A failure in Dispose is printed instead of thrown, and Main returns in either
                // case.
                controller.Dispose();
                Console.WriteLine("quit: disposed");
            }
            catch (Exception e)
            {
                Console.WriteLine("quit: Dispose cannot run on this system (" + e.GetType().Name + "); exiting");
            }
        }

        private static string Describe(Exception e)
        {
            // Only one level of TargetInvocationException is unwrapped, and only the first line of
            // the message is kept, so "Bad value\n at X" prints as "Bad value".
            Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
            return inner.GetType().Name + ": " + inner.Message.Split('\n')[0].Trim();
        }

        /// <summary>
        /// Stands in for the host's UI dispatcher: what the bridge's async methods post to it (their
        /// continuations and what they throw) runs on the thread pool, and a throw prints one line.
        /// </summary>
        private sealed class HostContext : SynchronizationContext
        {
            /// <summary>
            /// Only Post is overridden, so Send keeps the base behaviour and runs the callback on
            /// the calling thread; each posted item catches its own exception, so a throwing
            /// callback prints a line instead of ending the process.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state)
            {
                ThreadPool.QueueUserWorkItem(s =>
                {
                    try
                    {
                        callback(s);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("a page call threw " + Describe(e));
                    }
                }, state);
            }
        }

        /// <summary>
        /// Words split at spaces; a JSON value ({...}, [...] or "...") is one word, and a JSON string
        /// stands for its text.
        /// </summary>
        private static List<string> Split(string line)
        {
            List<string> words = new List<string>();
            int i = 0;
            while (i < line.Length)
            {
                int start = i;
                // Whitespace between words is skipped one character at a time.
                if (char.IsWhiteSpace(line[i]))
                {
                    i++;
                }
                else if (line[i] == '{' || line[i] == '[' || line[i] == '"')
                {
                    // A word that opens with {, [ or a quote runs to the end of its JSON value,
                    // even across spaces.
                    i = JsonEnd(line, i);
                    string value = line.Substring(start, i - start);
                    // Quoted words are unescaped, while objects and arrays stay as raw text; for
                    // example store id Name "My Store" gives the words store, id, Name and My
                    // Store.
                    words.Add(line[start] == '"' ? JsonConvert.DeserializeObject<string>(value) : value);
                }
                else
                {
                    // A plain word ends at the next whitespace, so a brace inside it, as in a{b,
                    // stays part of that word.
                    while (i < line.Length && !char.IsWhiteSpace(line[i]))
                    {
                        i++;
                    }
                    words.Add(line.Substring(start, i - start));
                }
            }
            return words;
        }

        /// <summary>
        /// The index just past the JSON value that starts at start; brackets count outside strings.
        /// </summary>
        private static int JsonEnd(string line, int start)
        {
            // Trace for {"a":"}"}: the opening brace makes depth 1, the brace inside the string is
            // ignored, and the final brace brings depth back to 0 and returns the index just past
            // it.
            int depth = 0;
            bool inString = false;
            for (int i = start; i < line.Length; i++)
            {
                char c = line[i];
                if (inString)
                {
                    if (c == '\\')
                    {
                        // A backslash skips the next character, so an escaped quote does not end
                        // the string.
                        i++;
                    }
                    else if (c == '"')
                    {
                        inString = false;
                        // A string at depth 0 is a whole quoted word and ends at its closing
                        // quote; inside brackets, scanning continues.
                        if (depth == 0)
                        {
                            return i + 1;
                        }
                    }
                }
                else if (c == '"')
                {
                    inString = true;
                }
                else if (c == '{' || c == '[')
                {
                    depth++;
                }
                else if ((c == '}' || c == ']') && --depth == 0)
                {
                    return i + 1;
                }
            }
            // An unterminated value runs to the end of the line, so a quoted word that never
            // closes fails later when it is deserialized, and Main reports it.
            return line.Length;
        }
    }
}
