/*
 * Writes diagnostic records as JSON lines to per-day files in a Logs folder beside a configured
 * database path. Callers on any thread encode a record and try to post it to a bounded channel.
 * One background worker, started by the static constructor, drains the channel, appends each line,
 * rotates oversized files and deletes old ones. Configure must succeed before Write records
 * anything, and each queued item keeps the configuration that was current when it was encoded.
 * Records that fail to encode, find the channel full or fail to append are counted, and the worker
 * later appends a record with that count.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace Quaretia.Shared.Leads;

/// <summary>
/// Small append-only support journal.  Each UTC day's file is rotated once it
/// would exceed 2 MiB, and a single record is limited to 16 KiB.
/// </summary>
public static class LeadDiagnostics
{
    /// <summary>
    /// RetentionDateUtc is changed only by Append on the worker. It starts at default(DateTime), so
    /// the first append under each new configuration runs retention.
    /// </summary>
    private sealed class Configuration
    {
        public Configuration(string directory,string product)
        {
            Directory=directory;
            Product=product;
        }
        public string Directory{get;}
        public string Product{get;}
        public DateTime RetentionDateUtc{get;set;}
    }

    /// <summary>
    /// A null Line with a Completion is a flush sentinel: nothing is written for it, and it is
    /// completed after every earlier item. Configuration is null only when FlushAsync runs before
    /// any Configure.
    /// </summary>
    private sealed record PendingWrite(
        Configuration? Configuration,
        DateTimeOffset Utc,
        byte[]? Line,
        TaskCompletionSource? Completion=null);

    /// <summary>
    /// Matches Exception and every derived type, so an exception anywhere in a record's data
    /// serializes as the string exception_redacted rather than its contents.
    /// </summary>
    private sealed class ExceptionRedactionConverterFactory:JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert)
            => typeof(Exception).IsAssignableFrom(typeToConvert);

        public override JsonConverter? CreateConverter(
            Type typeToConvert,
            JsonSerializerOptions options)
            => (JsonConverter?)Activator.CreateInstance(
                typeof(ExceptionRedactionConverter<>).MakeGenericType(typeToConvert),
                nonPublic:true);
    }

    private sealed class ExceptionRedactionConverter<T>:JsonConverter<T>
        where T:Exception
    {
        public override T? Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
            => throw new NotSupportedException();

        public override void Write(
            Utf8JsonWriter writer,
            T value,
            JsonSerializerOptions options)
            => writer.WriteStringValue("exception_redacted");
    }

    private const long MaxFileBytes=2L*1024*1024;
    private const int MaxRecordBytes=16*1024;
    /// <summary>
    /// With MaxDepth 12, deeper data throws during serialization; Enqueue catches that and counts
    /// the record as dropped.
    /// </summary>
    private static readonly JsonSerializerOptions Json=CreateJsonOptions();
    /// <summary>
    /// In Wait mode, TryWrite returns false once 256 items are waiting, so Enqueue never blocks.
    /// FlushAsync's WriteAsync waits for space instead.
    /// </summary>
    private static readonly Channel<PendingWrite> Queue=
        Channel.CreateBounded<PendingWrite>(new BoundedChannelOptions(256)
        {
            SingleReader=true,
            SingleWriter=false,
            FullMode=BoundedChannelFullMode.Wait,
            AllowSynchronousContinuations=false
        });
    private static Configuration? _configuration;
    private static long _droppedCount;
    /// <summary>
    /// Only the worker touches this. It holds the last count written successfully, so each count is
    /// reported once and a failed report is tried again.
    /// </summary>
    private static long _reportedDroppedCount;

    static LeadDiagnostics()
    {
        _=Task.Run(DrainAsync);
        // Wait returns false after 500 ms without throwing, and any exception from the flush is
        // ignored.
        AppDomain.CurrentDomain.ProcessExit+=(_,_)=>
        {
            // Exit unconditionally once the bounded grace period expires;
            // the worker is disposable after the last successful append.
            try{FlushAsync().Wait(500);}
            catch{}
        };
    }

    public static string LogDirectory
        =>Volatile.Read(ref _configuration)?.Directory??string.Empty;

    public static long DroppedCount
        =>Interlocked.Read(ref _droppedCount);

    public static void Configure(Func<string> databasePath,string product)
    {
        try
        {
            // The delegate runs inside the try, so its exceptions, like a blank path, leave the
            // configuration unchanged.
            string path=databasePath();
            if(string.IsNullOrWhiteSpace(path))
                return;
            // The Logs folder sits beside the database file: C:\data\app.db gives C:\data\Logs.
            string directory=Path.Combine(
                Path.GetDirectoryName(Path.GetFullPath(path))!,
                "Logs");
            string label=Label(product);
            Configuration next=new(directory,label);
            Configuration? previous;
            // Compare-and-swap loop. An identical directory (case-insensitive) and sanitized
            // product returns without a start record; otherwise it retries until no other thread
            // has replaced the value just read.
            do
            {
                previous=Volatile.Read(ref _configuration);
                if(previous!=null
                    &&string.Equals(
                        previous.Directory,
                        directory,
                        StringComparison.OrdinalIgnoreCase)
                    &&previous.Product==label)
                {
                    return;
                }
            }
            while(!ReferenceEquals(
                Interlocked.CompareExchange(ref _configuration,next,previous),
                previous));
            Enqueue(next,"diagnostics.started",new
            {
                schema=1,
                app_version="20261109.2"
            });
        }
        catch
        {
            // Observation must never alter the operator's current flow.
        }
    }

    /// <summary>
    /// Enqueue the local anonymous observation on the caller's thread.
    /// </summary>
    public static void Write(string stage,object? data=null)
    {
        Configuration? configuration=Volatile.Read(ref _configuration);
        if(configuration==null)
            return;
        Enqueue(configuration,stage,data);
    }

    private static void Enqueue(
        Configuration configuration,
        string stage,
        object? data)
    {
        try
        {
            DateTimeOffset utc=DateTimeOffset.UtcNow;
            string safeStage=Label(stage);
            byte[] line=Encode(configuration,utc,safeStage,data);
            // An oversized record is replaced, not split: it keeps the same time and stage, and
            // its data becomes a record_size_limit reason.
            if(line.Length>MaxRecordBytes)
            {
                line=Encode(configuration,utc,safeStage,new
                {
                    reason="record_size_limit"
                });
            }
            if(!Queue.Writer.TryWrite(new PendingWrite(configuration,utc,line)))
                Interlocked.Increment(ref _droppedCount);
        }
        catch
        {
            // Failures here, such as exceeding MaxDepth, are also counted as drops.
            Interlocked.Increment(ref _droppedCount);
        }
    }

    /// <summary>
    /// Test and shutdown hook. The sentinel is written after every earlier
    /// record, and the worker disposes the file handle before completing it.
    /// Records remaining after the grace period are intentionally abandoned.
    /// </summary>
    public static async Task FlushAsync(CancellationToken cancellationToken=default)
    {
        TaskCompletionSource completion=new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            // Waiting for space guarantees the sentinel sits behind everything queued before it.
            await Queue.Writer.WriteAsync(
                new PendingWrite(
                    Volatile.Read(ref _configuration),
                    DateTimeOffset.UtcNow,
                    null,
                    completion),
                cancellationToken).ConfigureAwait(false);
            // On cancellation the caller gets OperationCanceledException, while the sentinel stays
            // queued and is completed later.
            await completion.Task.WaitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch(ChannelClosedException)
        {
        }
    }

    private static async Task DrainAsync()
    {
        await foreach(PendingWrite item in Queue.Reader.ReadAllAsync()
            .ConfigureAwait(false))
        {
            try
            {
                // A sentinel queued before Configure skips writing but is still completed in
                // finally.
                if(item.Configuration!=null)
                {
                    if(item.Line!=null
                        &&!Append(item.Configuration,item.Utc,item.Line))
                    {
                        Interlocked.Increment(ref _droppedCount);
                    }
                    // Drop counts are written only at a flush or when the queue is momentarily
                    // empty, so a burst of drops yields one report.
                    if(item.Completion!=null||Queue.Reader.Count==0)
                        ReportDropped(item.Configuration);
                }
            }
            catch
            {
                Interlocked.Increment(ref _droppedCount);
            }
            finally
            {
                item.Completion?.TrySetResult();
            }
        }
    }

    private static void ReportDropped(Configuration configuration)
    {
        // If 3 drops were reported and the count is now 5, a record with dropped_count 5 is
        // appended.
        long current=DroppedCount;
        if(current<=_reportedDroppedCount)
            return;
        DateTimeOffset utc=DateTimeOffset.UtcNow;
        if(Append(configuration,utc,Encode(configuration,utc,
            "diagnostics.dropped",new{dropped_count=current})))
        {
            _reportedDroppedCount=current;
        }
    }

    private static bool Append(Configuration configuration,DateTimeOffset utc,byte[] line)
    {
        try
        {
            Directory.CreateDirectory(configuration.Directory);
            // Retention runs at most once per UTC day per configuration, on that day's first
            // append.
            if(configuration.RetentionDateUtc!=utc.UtcDateTime.Date)
            {
                RetainRecentDays(configuration.Directory,utc.UtcDateTime.Date);
                configuration.RetentionDateUtc=utc.UtcDateTime.Date;
            }
            string path=Path.Combine(
                configuration.Directory,
                "lead-debug-"
                    +utc.ToString("yyyyMMdd",CultureInfo.InvariantCulture)
                    +".txt");
            // A 2,097,000-byte file plus a 200-byte line gives 2,097,200 > 2,097,152, so the file
            // moves to .1 first. This replaces any earlier .1 of that day.
            if(File.Exists(path)&&new FileInfo(path).Length+line.Length>MaxFileBytes)
                File.Move(path,path+".1",overwrite:true);
            using FileStream file=new(path,FileMode.Append,FileAccess.Write,
                FileShare.Read);
            file.Write(line);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the first 16 lowercase hex characters of the SHA-256 of the UTF-8 text, so equal
    /// inputs give equal tags. Empty input gives an empty string.
    /// </summary>
    public static string Tag(string value)
    {
        if(string.IsNullOrEmpty(value))
            return string.Empty;
        try
        {
            return Convert.ToHexString(
                    SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..16]
                .ToLowerInvariant();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Each record is one JSON object plus a newline, and dropped_count is the count at encoding
    /// time.
    /// </summary>
    private static byte[] Encode(Configuration configuration,DateTimeOffset utc,
        string stage,object? data)
    {
        return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            time=utc,
            product=configuration.Product,
            process_id=Environment.ProcessId,
            stage,
            dropped_count=DroppedCount,
            data
        },Json)+"\n");
    }

    /// <summary>
    /// Keeps the first 96 characters and turns anything but ASCII letters, digits, '-', '.' and '_'
    /// into '_'. For example, "lead stage!" becomes "lead_stage_", and null becomes an empty
    /// string.
    /// </summary>
    private static string Label(string value)
        =>new((value??string.Empty).Take(96).Select(character=>
            (char.IsAsciiLetterOrDigit(character)||character is '-'or'.'or'_')
                ?character
                :'_')
            .ToArray());

    private static void RetainRecentDays(string directory,DateTime todayUtc)
    {
        foreach(string path in Directory.EnumerateFiles(
            directory,"lead-debug-*.txt*",SearchOption.TopDirectoryOnly))
        {
            string name=Path.GetFileName(path);
            // Names must be exactly lead-debug-yyyyMMdd.txt (23 characters) or .txt.1 (25
            // characters), with the date in characters 11 to 18. For a given day T, files dated
            // T-2 through T are kept; earlier or later ones are deleted.
            if((name.Length==23||name.Length==25)
                &&name.StartsWith("lead-debug-",StringComparison.Ordinal)
                &&(name.EndsWith(".txt",StringComparison.Ordinal)
                    ||name.EndsWith(".txt.1",StringComparison.Ordinal))
                &&DateTime.TryParseExact(name[11..19],"yyyyMMdd",
                    CultureInfo.InvariantCulture,DateTimeStyles.None,out DateTime date)
                &&(date<todayUtc.AddDays(-2)||date>todayUtc))
            {
                try{File.Delete(path);}
                catch{}
            }
        }
    }

    private static JsonSerializerOptions CreateJsonOptions()
    {
        JsonSerializerOptions options=new()
        {
            MaxDepth=12
        };
        options.Converters.Add(new ExceptionRedactionConverterFactory());
        return options;
    }

}
