// The start: plays a game's part, since Unity is not here. Creates the manager, subscribes to its
// events, then runs the calls named on the command line in order, as user 1, and prints what comes back.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using TextSystems;
using UnityAOT;
using UnityPlugin;

// Runs each command-line verb as one call and consumes the arguments that follow it. The nested
// Next advances the shared loop index, so arguments are read in the order they are written. Each
// call is reduced to a started flag; for asynchronous service calls, a non-null returned operation
// counts as started. Done and Show report the results through reflection. Devices pins an array in
// the per-iteration handle, which is freed once the call returns.
const int UserId = 1;
TextSystemsManager.Create();
TextSystemsManager.OnWordFilterComplete += (changed, result) => Console.WriteLine($"word filter: changed={changed} result={result}");
TextSystemsManager.OnPresenceSet += (ok, code) => Console.WriteLine($"presence set: ok={ok} code={code}");
TextSystemsManager.OnVirtualKeyboardInput += (status, code, text) => Console.WriteLine($"keyboard: {status} code={code} text={text}");

for (int i = 0; i < args.Length; i++)
{
    string verb = args[i];
    // Because ++i moves the loop index, the for loop resumes after the last argument consumed. If
    // arguments are missing, the indexer throws.
    string Next() => args[++i];
    // Reset on every verb, so only a handle that Devices allocated for this call is freed below.
    GCHandle pinned = default;
    // C# evaluates arguments left to right, so several Next calls in one verb take the arguments
    // in order. An unknown verb throws, which ends the run.
    bool started = verb switch
    {
        "censor" => TextSystemsManager.CensorComment(Next()),
        "sanitize" => TextSystemsManager.SanitizeComment(Next()),
        "set-text" => TextSystemsManager.SetPresence(UserId, Next()),
        "keyboard" => TextSystemsManager.VirtualKeyboardGetTextAsync(Next(), Next(), Next(), (int)VirtualKeyboardInputScope.Default),
        "verify" => StringService.VerifyStringAsync(UserId, Next(), Done) != null,
        "verify-all" => StringService.VerifyStringsAsync(UserId, List(Next()), Done) != null,
        "set-presence" => SetPresence(Next(), Next(), List(Next()), bool.Parse(Next())),
        "get" => PresenceService.GetPresenceAsync(UserId, Next(), Done) != null,
        "get-many" => PresenceService.GetPresenceForMultipleUsersAsync(UserId, List(Next()), Done) != null,
        "get-many-ex" => PresenceService.GetPresenceForMultipleUsersAsyncEx(UserId, List(Next()), Devices(Next(), out uint n),
            n, List(Next())?.Select(uint.Parse).ToArray(), Enum.Parse<PresenceDetailLevel>(Next()), bool.Parse(Next()), bool.Parse(Next()), Done) != null,
        "get-group" => PresenceService.GetPresenceForSocialGroupAsync(UserId, Enum.Parse<SocialGroupType>(Next()), Done) != null,
        "get-group-ex" => PresenceService.GetPresenceForSocialGroupAsyncEx(UserId, Enum.Parse<SocialGroupType>(Next()), Next(), Devices(Next(), out uint n),
            n, List(Next())?.Select(uint.Parse).ToArray(), Enum.Parse<PresenceDetailLevel>(Next()), bool.Parse(Next()), bool.Parse(Next()), Done) != null,
        _ => throw new ArgumentException("unknown call: " + verb),
    };
    // The pin is kept until the call has returned, so the address passed to it stays fixed during
    // the call.
    if (pinned.IsAllocated)
    {
        pinned.Free();
    }
    if (!started)
    {
        Console.WriteLine(verb + ": did not start");
    }

    // The device types as the native call takes them: an array of 32-bit values.
    IntPtr Devices(string names, out uint count)
    {
        // With "", List yields null, so the array is empty and the count is 0. With "A|B", it
        // holds two values. An unknown name makes Enum.Parse throw.
        int[] devices = List(names)?.Select(d => (int)Enum.Parse<PresenceDeviceType>(d)).ToArray() ?? new int[0];
        count = (uint)devices.Length;
        // Pinned so the garbage collector cannot move the array while its raw address is in use.
        pinned = GCHandle.Alloc(devices, GCHandleType.Pinned);
        return pinned.AddrOfPinnedObject();
    }
}

// A list on the command line: its items separated by '|'; "" for none.
static string[] List(string items)
{
    // Returns null rather than an empty array for "". For example, "a|b" gives ["a","b"].
    return items.Length == 0 ? null : items.Split('|');
}

static bool SetPresence(string scid, string presenceId, string[] tokens, bool active)
{
    PresenceData data = PresenceService.CreatePresenceData(scid, presenceId, tokens);
    Console.WriteLine("PresenceData:");
    Show(data, "  ");
    bool started = PresenceService.SetPresenceAsync(UserId, active, data, (op, result) => Console.WriteLine($"set presence: result={result}")) != null;
    // Disposed once SetPresenceAsync has returned, whether or not it started.
    data?.Dispose();
    return started;
}

// Generic callback shared by the get and verify calls. It prints the result code, dumps the
// result, and disposes it if it is disposable.
static void Done<T>(T result, GetObjectAsyncOp<T> op, uint resultCode) where T : IWrappedObject, new()
{
    Console.WriteLine($"{typeof(T).Name}: result={resultCode}");
    Show(result, "  ");
    (result as IDisposable)?.Dispose();
}

// Prints every property of what came back, and each element of a list.
static void Show(object value, string indent)
{
    // A value with a Length property is handled as a list. Length is unboxed as a uint, and each
    // element is read through the Item indexer with an int index.
    PropertyInfo length = value?.GetType().GetProperty("Length");
    if (value == null)
    {
        Console.WriteLine(indent + "null");
    }
    else if (length != null)
    {
        uint count = (uint)length.GetValue(value);
        Console.WriteLine($"{indent}Length: {count}");
        for (int k = 0; k < count; k++)
        {
            Console.WriteLine($"{indent}[{k}]");
            Show(value.GetType().GetProperty("Item").GetValue(value, new object[] { k }), indent + "  ");
        }
    }
    else
    {
        foreach (PropertyInfo property in value.GetType().GetProperties())
        {
            object v = property.GetValue(value);
            // Wrapped objects print only their name and are then expanded one level deeper. Other
            // values print inline, with null shown as "null".
            Console.WriteLine($"{indent}{property.Name}:" + (v is IWrappedObject ? "" : $" {v ?? "null"}"));
            if (v is IWrappedObject)
            {
                Show(v, indent + "  ");
            }
        }
    }
}
