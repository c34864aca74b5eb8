/*
 * Attaches to a running .NET process through ClrMD and prints JSON to standard output about
 * objects on its managed heap, or about the value reached by following a dotted field path from
 * them. Main parses the command line into Options and resolves the target process id. It then
 * attaches without suspending the target, takes the first CLR runtime found, and picks one of
 * three modes: list instances of the requested types, resolve an instance field path on each
 * instance, or resolve a static field path in every AppDomain. Static and struct walks hand the
 * rest of a path to the instance walker or to each other, and every walk ends in a FieldResult
 * that BuildFieldPayload turns into JSON. Errors are a JSON object with an error property, while
 * usage text and diagnostics go to standard error; exit codes are 0 for success, 2 for bad
 * arguments or process lookup, 3 for an unusable runtime and 4 for nothing found.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Diagnostics.Runtime;

internal static class Program
{
    /// <summary>
    /// Shared by every JSON write. Null properties are dropped, so a result whose value could not
    /// be read has no value key, and a missing method table has no methodTable key.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // A float or double field may hold NaN or an infinity, which plain JSON numbers cannot carry.
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    /// <summary>
    /// Returns the process exit code. Any exception from ParseArgs, including a non-numeric --pid
    /// or --max rejected by int.Parse, is caught, printed with usage, and exits with 2. Help is
    /// checked only after parsing succeeds, so "--type A --help" prints usage and returns 0.
    /// </summary>
    public static int Main(string[] args)
    {
        Options options;

        try
        {
            options = ParseArgs(args);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            PrintUsage();
            return 2;
        }

        if (options.ShowHelp)
        {
            PrintUsage();
            return 0;
        }

        // At least one --type is required in every mode, including --static, which reads only the
        // first one.
        if (options.TypeNames.Count == 0)
        {
            Console.Error.WriteLine("Missing required --type argument.");
            PrintUsage();
            return 2;
        }

        // A missing --pid/--process is a usage error and is printed as plain text on standard
        // error. A process that cannot be found, or that matches more than once, is reported as a
        // JSON error instead. Both cases exit with 2.
        if (!TryGetProcessId(options, out int pid, out string error, out bool usageError))
        {
            if (!usageError)
            {
                return WriteJsonError(error, 2);
            }

            Console.Error.WriteLine(error);
            return 2;
        }

        using DataTarget dataTarget = DataTarget.AttachToProcess(pid, suspend: false);
        // Attaching with suspend: false leaves the target running while its heap is read; the
        // DataTarget declared above is disposed when Main returns.
        List<ClrInfo> clrVersions = dataTarget.ClrVersions.ToList();
        if (clrVersions.Count == 0)
        {
            return WriteJsonError("No CLR runtime detected in target process.", 3);
        }

        // Only the first runtime in the list is inspected; any other CLR in the same process is
        // ignored.
        ClrRuntime runtime = clrVersions[0].CreateRuntime();
        // When ClrMD reports the heap as not walkable, the run ends with code 3 before any
        // enumeration.
        if (!runtime.Heap.CanWalkHeap)
        {
            return WriteJsonError("Cannot walk heap for target process.", 3);
        }

        // Static mode uses only TypeNames[0] and ignores --exact and --max. The type is looked up
        // by FindTypeByName, not by the simple-name matching the heap walks use.
        if (options.UseStaticField)
        {
            if (string.IsNullOrWhiteSpace(options.FieldPath))
            {
                Console.Error.WriteLine("Missing --field when using --static.");
                return 2;
            }

            return PrintStaticFieldResults(runtime, options.TypeNames[0], options.FieldPath);
        }

        // Without a field path the output is only address, type name and method table; with one,
        // each matching instance also carries its resolved field result.
        if (string.IsNullOrWhiteSpace(options.FieldPath))
        {
            return PrintTypeInstances(runtime, options.TypeNames, options.ExactType, options.MaxResults);
        }

        return PrintInstanceFieldResults(runtime, options.TypeNames, options.ExactType, options.FieldPath, options.MaxResults);
    }

    /// <summary>
    /// Walks the arguments once, left to right; options that take a value call NextValue, which
    /// moves i past that value. --type may repeat and accumulates names, while every other option
    /// overwrites, so "--pid 1 --pid 2" keeps 2. Any token that is not a known switch throws,
    /// whether or not it starts with "--", and Main turns that into exit code 2.
    /// </summary>
    private static Options ParseArgs(string[] args)
    {
        Options options = new();

        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            switch (arg)
            {
                case "--pid":
                    // Parsed with the invariant culture. A non-integer or out-of-range value
                    // throws and becomes a usage error.
                    options.Pid = int.Parse(NextValue(args, ref i), System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "--process":
                    options.ProcessName = NextValue(args, ref i);
                    break;
                case "--type":
                    options.TypeNames.Add(NextValue(args, ref i));
                    break;
                case "--field":
                    options.FieldPath = NextValue(args, ref i);
                    break;
                case "--static":
                    options.UseStaticField = true;
                    break;
                case "--max":
                    // Zero or a negative value disables the cap in both listing modes, because
                    // they stop early only when MaxResults > 0.
                    options.MaxResults = int.Parse(NextValue(args, ref i), System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "--exact":
                    options.ExactType = true;
                    break;
                case "--help":
                case "-h":
                case "/?":
                    options.ShowHelp = true;
                    break;
                default:
                    if (arg.StartsWith("--", StringComparison.Ordinal))
                    {
                        throw new ArgumentException($"Unknown argument: {arg}");
                    }

                    throw new ArgumentException($"Unexpected argument: {arg}");
            }
        }

        return options;
    }

    /// <summary>
    /// Returns the argument after index and moves index onto it, so the caller's loop increment
    /// lands on the next option. Example: for ["--pid","42","--exact"] with index 0, it returns
    /// "42" and leaves index at 1, and the loop's i++ makes it 2. A value-taking flag in last
    /// position throws with the flag's own name.
    /// </summary>
    private static string NextValue(string[] args, ref int index)
    {
        if (index + 1 >= args.Length)
        {
            throw new ArgumentException($"Missing value for {args[index]}.");
        }

        index++;
        return args[index];
    }

    /// <summary>
    /// --pid takes precedence; when it is present, --process is never consulted. error is empty on
    /// success, and usageError is true only when neither option was given.
    /// </summary>
    private static bool TryGetProcessId(Options options, out int pid, out string error, out bool usageError)
    {
        if (options.Pid != null)
        {
            pid = options.Pid.Value;
            error = string.Empty;
            usageError = false;
            return true;
        }

        if (!string.IsNullOrWhiteSpace(options.ProcessName))
        {
            // Trimming and dropping a trailing ".exe" turns "  Game.exe " into "Game", the
            // extension-free form GetProcessesByName expects. GetFileNameWithoutExtension also
            // removes any directory part.
            string processName = options.ProcessName.Trim();
            if (processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                processName = Path.GetFileNameWithoutExtension(processName);
            }

            Process[] matches = Process.GetProcessesByName(processName);
            if (matches.Length == 0)
            {
                pid = 0;
                error = $"Process not found: {processName}";
                usageError = false;
                return false;
            }

            // An ambiguous name is rejected rather than resolved, and the error lists each match
            // as name:id so the run can be repeated with --pid.
            if (matches.Length > 1)
            {
                pid = 0;
                string list = string.Join(", ", matches.Select(p => $"{p.ProcessName}:{p.Id}"));
                error = $"Multiple processes match {processName}. Use --pid. Matches: {list}";
                usageError = false;
                return false;
            }

            pid = matches[0].Id;
            error = string.Empty;
            usageError = false;
            return true;
        }

        pid = 0;
        error = "Missing --pid or --process.";
        usageError = true;
        return false;
    }

    /// <summary>
    /// Enumerates the heap once and records address, type name and method table for every valid
    /// object whose type matches any query. foundTypeNames holds the distinct full names that
    /// matched, compared case-insensitively, so the early-stop test and the later diagnostics can
    /// tell which queries have been satisfied. One match overall is enough for exit code 0; a query
    /// with no instances only adds a diagnostic line on standard error.
    /// </summary>
    private static int PrintTypeInstances(ClrRuntime runtime, IReadOnlyList<string> typeNames, bool exact, int maxResults)
    {
        List<object> results = [];
        HashSet<string> foundTypeNames = new(StringComparer.OrdinalIgnoreCase);

        foreach (ClrObject obj in runtime.Heap.EnumerateObjects())
        {
            if (!obj.IsValid)
            {
                continue;
            }

            // Objects whose type or type name cannot be resolved are skipped, just like invalid
            // ones.
            if (obj.Type?.Name is not null && TypeNameMatchesAny(obj.Type.Name, typeNames, exact))
            {
                foundTypeNames.Add(obj.Type.Name);
                results.Add(new
                {
                    address = FormatAddress(obj.Address),
                    typeName = obj.Type.Name,
                    methodTable = FormatAddress(obj.Type.MethodTable)
                });

                // Stopping needs both the cap and full coverage, meaning every query has matched
                // at least one type. Example: --max 2 with queries A and B and a heap order A, A,
                // A, B: after the third A the count is 3 but B is still unseen, so the walk goes
                // on and stops after B with four results. With several types the output can
                // therefore exceed --max.
                if (maxResults > 0 && results.Count >= maxResults && typeNames.All(n => foundTypeNames.Any(ft => TypeNameMatches(ft, n, exact))))
                {
                    break;
                }
            }
        }

        // Diagnostic: report which requested types have no heap instances but exist in metadata
        foreach (string name in typeNames)
        {
            // FindTypeByName passes the query to the module lookup as written, with no simple-name
            // matching, so a simple-name query is looked up as given.
            bool found = foundTypeNames.Any(ft => TypeNameMatches(ft, name, exact));
            if (!found)
            {
                ClrType? type = FindTypeByName(runtime, name);
                if (type is not null)
                {
                    Console.Error.WriteLine($"[diag] '{name}' found in metadata (MT: {FormatAddress(type.MethodTable)}) but no heap instances.");
                }
                else
                {
                    Console.Error.WriteLine($"[diag] '{name}' not found in loaded modules. Verify type name.");
                }
            }
        }

        if (results.Count == 0)
        {
            return WriteJsonError($"No instances found for type(s): {string.Join(", ", typeNames)}", 4);
        }

        WriteJson(results);
        return 0;
    }

    /// <summary>
    /// Uses the same heap walk, match test and early-stop rule as PrintTypeInstances, but also
    /// resolves the field path from each matching object's own address. The path is split once and
    /// reused for every instance. A failed path becomes an error object inside that instance's
    /// result and does not change the exit code, which is 0 whenever any instance matched. No
    /// metadata diagnostics are printed in this mode.
    /// </summary>
    private static int PrintInstanceFieldResults(
        ClrRuntime runtime,
        IReadOnlyList<string> typeNames,
        bool exact,
        string fieldPath,
        int maxResults)
    {
        IReadOnlyList<string> segments = SplitFieldPath(fieldPath);
        List<object> results = [];
        HashSet<string> foundTypeNames = new(StringComparer.OrdinalIgnoreCase);

        foreach (ClrObject obj in runtime.Heap.EnumerateObjects())
        {
            if (!obj.IsValid)
            {
                continue;
            }

            if (obj.Type?.Name is not null && TypeNameMatchesAny(obj.Type.Name, typeNames, exact))
            {
                foundTypeNames.Add(obj.Type.Name);
                FieldResult fieldResult = ResolveInstanceFieldPath(runtime, obj.Type, obj.Address, segments);
                object payload = BuildFieldPayload(runtime, fieldResult);
                results.Add(new
                {
                    address = FormatAddress(obj.Address),
                    typeName = obj.Type.Name,
                    methodTable = FormatAddress(obj.Type.MethodTable),
                    result = payload
                });

                if (maxResults > 0 && results.Count >= maxResults && typeNames.All(n => foundTypeNames.Any(ft => TypeNameMatches(ft, n, exact))))
                {
                    break;
                }
            }
        }

        if (results.Count == 0)
        {
            return WriteJsonError($"No instances found for type(s): {string.Join(", ", typeNames)}", 4);
        }

        WriteJson(results);
        return 0;
    }

    /// <summary>
    /// Resolves the static path once per AppDomain, because ClrMD reads a static field through a
    /// specific domain. The exit code is 0 whenever the type exists, even if every domain yields an
    /// error payload. A runtime with no AppDomains prints an empty JSON array.
    /// </summary>
    private static int PrintStaticFieldResults(ClrRuntime runtime, string typeName, string fieldPath)
    {
        ClrType? type = FindTypeByName(runtime, typeName);
        if (type is null)
        {
            return WriteJsonError($"Type not found: {typeName}", 4);
        }

        IReadOnlyList<string> segments = SplitFieldPath(fieldPath);
        List<object> results = [];

        // The domain name falls back to "unknown" so every entry has an appDomain key.
        foreach (ClrAppDomain domain in runtime.AppDomains)
        {
            FieldResult fieldResult = ResolveStaticFieldPath(runtime, type, domain, segments);
            object payload = BuildFieldPayload(runtime, fieldResult);
            results.Add(new
            {
                appDomain = domain.Name ?? "unknown",
                typeName = type.Name,
                result = payload
            });
        }

        WriteJson(results);
        return 0;
    }

    /// <summary>
    /// Returns the match from the first module, in enumeration order, that knows the name; modules
    /// after it are not searched. The name is passed to GetTypeByName unchanged.
    /// </summary>
    private static ClrType? FindTypeByName(ClrRuntime runtime, string typeName)
    {
        foreach (ClrModule module in runtime.EnumerateModules())
        {
            ClrType? type = module.GetTypeByName(typeName);
            if (type is not null)
            {
                return type;
            }
        }

        return null;
    }

    /// <summary>
    /// Outcome of one path walk. Either Error is set and BuildFieldPayload ignores the rest, or
    /// Address and TypeName describe the final location and Value holds a primitive or string when
    /// one could be read.
    /// </summary>
    private sealed class FieldResult
    {
        public ulong Address { get; set; }
        public string? TypeName { get; set; }
        public object? Value { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// The first segment names a static field of rootType, read in the given domain, and what that
    /// field holds decides how the walk continues. An object reference passes the remaining
    /// segments to ResolveInstanceFieldPath, starting at the referenced object. A value-type field
    /// with segments left passes them to ResolveValueTypePath. Otherwise the field itself is the
    /// result.
    /// </summary>
    private static FieldResult ResolveStaticFieldPath(ClrRuntime runtime, ClrType rootType, ClrAppDomain domain, IReadOnlyList<string> segments)
    {
        FieldResult result = new();
        if (segments.Count == 0)
        {
            result.Error = "Empty field path.";
            return result;
        }

        ClrStaticField? staticField = rootType.GetStaticFieldByName(segments[0]);
        if (staticField is null)
        {
            result.Error = $"Static field not found: {segments[0]}";
            return result;
        }

        // The check is made per domain, so one domain can report an uninitialized field while
        // another returns its value.
        if (!staticField.IsInitialized(domain))
        {
            result.Error = $"Static field not initialized in AppDomain: {segments[0]}";
            return result;
        }

        if (staticField.IsObjectReference)
        {
            // A stored reference of 0 is a null field and ends the walk with an error.
            ulong objectAddress = staticField.ReadObject(domain);
            if (objectAddress == 0)
            {
                result.Error = $"Null reference at static field: {segments[0]}";
                return result;
            }

            ClrType? objectType = runtime.Heap.GetObjectType(objectAddress);
            // For a one-segment path the result describes the referenced object, not the static
            // slot. A value is filled in only when the field's element type is String, because
            // TryReadStaticPrimitive returns false for other reference types.
            if (segments.Count == 1)
            {
                result.Address = objectAddress;
                result.TypeName = objectType?.Name;
                if (TryReadStaticPrimitive(staticField, domain, out object? text))
                {
                    result.Value = text;
                }

                return result;
            }

            // objectType is null when the heap cannot type the address; ResolveInstanceFieldPath
            // then reports "Null type before segment" on its first step.
            return ResolveInstanceFieldPath(runtime, objectType!, objectAddress, segments.Skip(1).ToArray());
        }

        // Only a value-type field with segments left is read as a struct; every other case drops
        // to the final-location code below.
        if (staticField.IsValueType)
        {
            if (segments.Count > 1)
            {
                ClrValueType valueType = staticField.ReadStruct(domain);
                return ResolveValueTypePath(runtime, valueType, segments.Skip(1).ToArray());
            }
        }

        // Reached for primitives and a final struct segment. The value is filled in only
        // for element types the reader knows; otherwise the payload carries just address and type.
        result.Address = staticField.GetAddress(domain);
        // TypeName falls back to the element type's name when ClrMD provides no ClrType for the
        // field.
        result.TypeName = staticField.Type?.Name ?? staticField.ElementType.ToString();
        if (TryReadStaticPrimitive(staticField, domain, out object? primitive))
        {
            result.Value = primitive;
        }

        return result;
    }

    /// <summary>
    /// Follows segments starting at an object at rootAddress of type rootType, looking each name up
    /// among currentType's instance fields. A reference moves currentAddress and currentType to the
    /// referenced object. A value-type field in the middle passes the rest of the path to
    /// ResolveValueTypePath. A field on the last segment records its address and type and tries to
    /// read a value. Example: for a.b.c from object X, a refers to Y and b refers to Z, so c yields
    /// the address of its slot inside Z and, for an int, its value.
    /// </summary>
    private static FieldResult ResolveInstanceFieldPath(ClrRuntime runtime, ClrType rootType, ulong rootAddress, IReadOnlyList<string> segments)
    {
        FieldResult result = new();
        if (segments.Count == 0)
        {
            result.Error = "Empty field path.";
            return result;
        }

        ulong currentAddress = rootAddress;
        ClrType? currentType = rootType;

        for (int i = 0; i < segments.Count; i++)
        {
            // currentType is null when the heap could not type the object reached by the previous
            // step, or when a caller passed a null root type.
            if (currentType is null)
            {
                result.Error = $"Null type before segment: {segments[i]}";
                return result;
            }

            ClrInstanceField? field = currentType.GetFieldByName(segments[i]);
            if (field is null)
            {
                result.Error = $"Field not found: {segments[i]}";
                return result;
            }

            if (field.IsObjectReference)
            {
                // interior: false because currentAddress is always the address of a whole heap
                // object here, never a struct embedded inside one.
                ClrObject child = field.ReadObject(currentAddress, interior: false);
                if (child == 0)
                {
                    result.Error = $"Null reference at field: {segments[i]}";
                    return result;
                }

                // A final reference segment describes the referenced object, not the slot holding
                // it. A string field also gets its text; other references keep Value null, which
                // makes BuildFieldPayload add the object's method table.
                if (i == segments.Count - 1)
                {
                    result.Address = child;
                    result.TypeName = runtime.Heap.GetObjectType(child)?.Name;
                    if (TryReadInstancePrimitive(field, currentAddress, out object? text))
                    {
                        result.Value = text;
                    }
                    return result;
                }

                currentAddress = child;
                currentType = runtime.Heap.GetObjectType(currentAddress);
                continue;
            }

            if (field.IsValueType)
            {
                // For a final value-type field the address is the field's location inside the
                // current object. No reader matches a struct element type, so a struct yields only
                // address and type.
                if (i == segments.Count - 1)
                {
                    result.Address = field.GetAddress(currentAddress);
                    result.TypeName = field.Type?.Name ?? field.ElementType.ToString();
                    if (TryReadInstancePrimitive(field, currentAddress, out object? primitiveValue))
                    {
                        result.Value = primitiveValue;
                    }
                    return result;
                }

                // Remaining segments start after i. Example: for a.s.x, where s is a struct field
                // of the object reached by a, ResolveValueTypePath receives only x.
                ClrValueType valueType = field.ReadStruct(currentAddress, interior: false);
                return ResolveValueTypePath(runtime, valueType, segments.Skip(i + 1).ToArray());
            }

            // A field that is neither a reference nor a value type has nothing to descend into, so
            // it may only end the path.
            if (i != segments.Count - 1)
            {
                result.Error = $"Field {segments[i]} is not an object reference.";
                return result;
            }

            result.Address = field.GetAddress(currentAddress);
            result.TypeName = field.Type?.Name ?? field.ElementType.ToString();
            if (TryReadInstancePrimitive(field, currentAddress, out object? v))
            {
                result.Value = v;
            }
            return result;
        }

        result.Address = currentAddress;
        result.TypeName = currentType?.Name;
        return result;
    }

    /// <summary>
    /// Same walk as ResolveInstanceFieldPath, but the current position is an embedded struct, so
    /// fields are read through the ClrValueType and addresses are interior. Nested structs are
    /// followed in place with ReadValueTypeField. A reference found partway passes the rest of the
    /// path back to ResolveInstanceFieldPath, so a path can alternate between object and struct
    /// steps.
    /// </summary>
    private static FieldResult ResolveValueTypePath(ClrRuntime runtime, ClrValueType valueType, IReadOnlyList<string> segments)
    {
        FieldResult result = new();
        if (!valueType.IsValid || valueType.Type is null)
        {
            result.Error = "Invalid value type.";
            return result;
        }

        ClrValueType currentStruct = valueType;
        for (int i = 0; i < segments.Count; i++)
        {
            string segment = segments[i];
            ClrType? currentType = currentStruct.Type;
            if (currentType is null)
            {
                result.Error = $"Null value type before segment: {segment}";
                return result;
            }

            ClrInstanceField? field = currentType.GetFieldByName(segment);
            if (field is null)
            {
                result.Error = $"Field not found: {segment}";
                return result;
            }

            if (field.IsObjectReference)
            {
                // A final reference inside a struct gives only address and type and no string read
                // is attempted, so the payload carries the referenced object's method table
                // instead of text.
                ClrObject child = currentStruct.ReadObjectField(segment);
                if (child == 0)
                {
                    result.Error = $"Null reference at field: {segment}";
                    return result;
                }

                if (i == segments.Count - 1)
                {
                    result.Address = child;
                    result.TypeName = runtime.Heap.GetObjectType(child)?.Name;
                    return result;
                }

                ClrType? childType = runtime.Heap.GetObjectType(child);
                // childType may be null; the instance walker reports that on its first step.
                return ResolveInstanceFieldPath(runtime, childType!, child, segments.Skip(i + 1).ToArray());
            }

            if (field.IsValueType)
            {
                if (i == segments.Count - 1)
                {
                    // interior: true because currentStruct.Address points at struct data inside
                    // its container, with no object header in front of it.
                    result.Address = field.GetAddress(currentStruct.Address, interior: true);
                    result.TypeName = field.Type?.Name ?? field.ElementType.ToString();
                    // The reader looks the field up by name on currentStruct, so the element type
                    // has to be passed in separately to pick the CLR type.
                    if (TryReadValueTypePrimitive(currentStruct, segment, field.ElementType, out object? primitive))
                    {
                        result.Value = primitive;
                    }

                    return result;
                }

                currentStruct = currentStruct.ReadValueTypeField(segment);
                continue;
            }

            if (i != segments.Count - 1)
            {
                result.Error = $"Field {segment} is not an object reference.";
                return result;
            }

            result.Address = field.GetAddress(currentStruct.Address, interior: true);
            result.TypeName = field.Type?.Name ?? field.ElementType.ToString();
            if (TryReadValueTypePrimitive(currentStruct, segment, field.ElementType, out object? v))
            {
                result.Value = v;
            }

            return result;
        }

        result.Address = currentStruct.Address;
        result.TypeName = currentStruct.Type?.Name;
        return result;
    }

    /// <summary>
    /// Maps each primitive element type to the matching CLR type, reads that field by name from the
    /// struct and boxes the result. Every other element type, such as structs, references and
    /// strings, returns false with value null, which leaves the caller's Value unset.
    /// </summary>
    private static bool TryReadValueTypePrimitive(ClrValueType valueType, string fieldName, ClrElementType elementType, out object? value)
    {
        value = null;

        switch (elementType)
        {
            case ClrElementType.Boolean:
                value = valueType.ReadField<bool>(fieldName);
                return true;
            case ClrElementType.Char:
                value = valueType.ReadField<char>(fieldName);
                return true;
            case ClrElementType.Int8:
                value = valueType.ReadField<sbyte>(fieldName);
                return true;
            case ClrElementType.UInt8:
                value = valueType.ReadField<byte>(fieldName);
                return true;
            case ClrElementType.Int16:
                value = valueType.ReadField<short>(fieldName);
                return true;
            case ClrElementType.UInt16:
                value = valueType.ReadField<ushort>(fieldName);
                return true;
            case ClrElementType.Int32:
                value = valueType.ReadField<int>(fieldName);
                return true;
            case ClrElementType.UInt32:
                value = valueType.ReadField<uint>(fieldName);
                return true;
            case ClrElementType.Int64:
                value = valueType.ReadField<long>(fieldName);
                return true;
            case ClrElementType.UInt64:
                value = valueType.ReadField<ulong>(fieldName);
                return true;
            case ClrElementType.Float:
                value = valueType.ReadField<float>(fieldName);
                return true;
            case ClrElementType.Double:
                value = valueType.ReadField<double>(fieldName);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Same mapping as TryReadValueTypePrimitive plus String, reading from the object at obj with
    /// interior: false. In the path walkers obj is always the object that contains field, not the
    /// object the field refers to.
    /// </summary>
    private static bool TryReadInstancePrimitive(ClrInstanceField field, ulong obj, out object? value)
    {
        value = null;

        switch (field.ElementType)
        {
            case ClrElementType.Boolean:
                value = field.Read<bool>(obj, interior: false);
                return true;
            case ClrElementType.Char:
                value = field.Read<char>(obj, interior: false);
                return true;
            case ClrElementType.Int8:
                value = field.Read<sbyte>(obj, interior: false);
                return true;
            case ClrElementType.UInt8:
                value = field.Read<byte>(obj, interior: false);
                return true;
            case ClrElementType.Int16:
                value = field.Read<short>(obj, interior: false);
                return true;
            case ClrElementType.UInt16:
                value = field.Read<ushort>(obj, interior: false);
                return true;
            case ClrElementType.Int32:
                value = field.Read<int>(obj, interior: false);
                return true;
            case ClrElementType.UInt32:
                value = field.Read<uint>(obj, interior: false);
                return true;
            case ClrElementType.Int64:
                value = field.Read<long>(obj, interior: false);
                return true;
            case ClrElementType.UInt64:
                value = field.Read<ulong>(obj, interior: false);
                return true;
            case ClrElementType.Float:
                value = field.Read<float>(obj, interior: false);
                return true;
            case ClrElementType.Double:
                value = field.Read<double>(obj, interior: false);
                return true;
            case ClrElementType.String:
                value = field.ReadString(obj, interior: false);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Static counterpart of TryReadInstancePrimitive; each read is made in the given AppDomain.
    /// </summary>
    private static bool TryReadStaticPrimitive(ClrStaticField field, ClrAppDomain domain, out object? value)
    {
        value = null;

        switch (field.ElementType)
        {
            case ClrElementType.Boolean:
                value = field.Read<bool>(domain);
                return true;
            case ClrElementType.Char:
                value = field.Read<char>(domain);
                return true;
            case ClrElementType.Int8:
                value = field.Read<sbyte>(domain);
                return true;
            case ClrElementType.UInt8:
                value = field.Read<byte>(domain);
                return true;
            case ClrElementType.Int16:
                value = field.Read<short>(domain);
                return true;
            case ClrElementType.UInt16:
                value = field.Read<ushort>(domain);
                return true;
            case ClrElementType.Int32:
                value = field.Read<int>(domain);
                return true;
            case ClrElementType.UInt32:
                value = field.Read<uint>(domain);
                return true;
            case ClrElementType.Int64:
                value = field.Read<long>(domain);
                return true;
            case ClrElementType.UInt64:
                value = field.Read<ulong>(domain);
                return true;
            case ClrElementType.Float:
                value = field.Read<float>(domain);
                return true;
            case ClrElementType.Double:
                value = field.Read<double>(domain);
                return true;
            case ClrElementType.String:
                value = field.ReadString(domain);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Comparison ignores case. Example: query "widget" matches "App.UI.Widget" through its simple
    /// name "Widget" when exact is false; with exact true, only the full name "app.ui.widget" in
    /// any casing matches.
    /// </summary>
    private static bool TypeNameMatches(string fullName, string query, bool exact)
    {
        if (exact)
        {
            return string.Equals(fullName, query, StringComparison.OrdinalIgnoreCase);
        }

        if (string.Equals(fullName, query, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return string.Equals(GetSimpleTypeName(fullName), query, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true at the first query that matches; an empty list never matches, though Main
    /// requires at least one --type.
    /// </summary>
    private static bool TypeNameMatchesAny(string fullName, IReadOnlyList<string> queries, bool exact)
    {
        foreach (string query in queries)
        {
            if (TypeNameMatches(fullName, query, exact))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Keeps the text after the last '.' or '+', then cuts it at the first '`' and at the first
    /// '&lt;'. Examples: "App.Outer+Inner" gives "Inner", "App.Box`1" gives "Box" and
    /// "Box&lt;T&gt;" gives "Box". Split always returns at least one piece, so the fullName
    /// fallback is not reached.
    /// </summary>
    private static string GetSimpleTypeName(string fullName)
    {
        string name = fullName.Split('.', '+').LastOrDefault() ?? fullName;
        int backtickIndex = name.IndexOf('`');
        if (backtickIndex >= 0)
        {
            name = name[..backtickIndex];
        }

        int lessThanIndex = name.IndexOf('<');
        if (lessThanIndex >= 0)
        {
            name = name[..lessThanIndex];
        }

        return name;
    }

    /// <summary>
    /// Empty pieces are dropped, so "a..b." becomes [a, b] and "." becomes an empty list, which the
    /// resolvers report as "Empty field path."
    /// </summary>
    private static IReadOnlyList<string> SplitFieldPath(string fieldPath)
    {
        return fieldPath.Split('.', StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Upper-case hex without zero padding; 6832 becomes "0x1AB0".
    /// </summary>
    private static string FormatAddress(ulong address)
    {
        return $"0x{address:X}";
    }

    /// <summary>
    /// Writes one JSON document on a single line to standard output. Anonymous-type property names
    /// are written exactly as declared.
    /// </summary>
    private static void WriteJson(object payload)
    {
        Console.WriteLine(JsonSerializer.Serialize(payload, JsonOptions));
    }

    /// <summary>
    /// Errors go to standard output as {"error": message}, in the same form as results; the exit
    /// code is returned so callers can end with return WriteJsonError(...).
    /// </summary>
    private static int WriteJsonError(string message, int exitCode)
    {
        WriteJson(new { error = message });
        return exitCode;
    }

    /// <summary>
    /// A method table is given only when the walk ended at a nonzero address and no value was read,
    /// as for references other than strings or fields with no matching reader. It asks the heap for
    /// the object type at that address and returns null when there is none, so the key is then
    /// omitted from the JSON.
    /// </summary>
    private static string? GetMethodTable(ClrRuntime runtime, ulong address, object? value)
    {
        if (address == 0 || value is not null)
        {
            return null;
        }

        ClrType? type = runtime.Heap.GetObjectType(address);
        if (type is null)
        {
            return null;
        }

        return FormatAddress(type.MethodTable);
    }

    /// <summary>
    /// An error result becomes {error}; otherwise address, typeName, methodTable and value, with
    /// null members left out by JsonOptions.
    /// </summary>
    private static object BuildFieldPayload(ClrRuntime runtime, FieldResult fieldResult)
    {
        if (fieldResult.Error is not null)
        {
            return new { error = fieldResult.Error };
        }

        return new
        {
            address = FormatAddress(fieldResult.Address),
            typeName = fieldResult.TypeName,
            methodTable = GetMethodTable(runtime, fieldResult.Address, fieldResult.Value),
            value = fieldResult.Value
        };
    }

    /// <summary>
    /// Printed to standard error, so standard output carries only JSON.
    /// </summary>
    private static void PrintUsage()
    {
        Console.Error.WriteLine("Usage:");
        Console.Error.WriteLine("  ClrmdFinder --pid <pid> --type <TypeName> [--field <field.path>] [--max <n>] [--exact]");
        Console.Error.WriteLine("  ClrmdFinder --process <name> --type <TypeName> [--field <field.path>] [--max <n>] [--exact]");
        Console.Error.WriteLine("  ClrmdFinder --pid <pid> --type <TypeName> --field <field.path> --static");
        Console.Error.WriteLine();
        Console.Error.WriteLine("Examples:");
        Console.Error.WriteLine("  ClrmdFinder --process JumpKing --type JumpKing.Game1");
        Console.Error.WriteLine("  ClrmdFinder --process JumpKing --type JumpKing.Game1 --field _instance.m_game.m_game_loop");
        Console.Error.WriteLine("  ClrmdFinder --process JumpKing --type JumpKing.Game1 --field _instance --static");
    }

    /// <summary>
    /// Command-line state filled by ParseArgs. When both Pid and ProcessName are set, Pid is used,
    /// and MaxResults stays at 20 unless --max overrides it.
    /// </summary>
    private sealed class Options
    {
        public int? Pid { get; set; }

        public string? ProcessName { get; set; }

        public List<string> TypeNames { get; set; } = [];

        public string? FieldPath { get; set; }

        public bool UseStaticField { get; set; }

        public bool ExactType { get; set; }

        public bool ShowHelp { get; set; }

        public int MaxResults { get; set; } = 20;
    }
}
