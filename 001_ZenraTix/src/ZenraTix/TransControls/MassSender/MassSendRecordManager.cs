/*
 * Keeps each mass-send task record as one indented JSON file in a folder under the user's
 * application-data directory. Every file is named with a start timestamp followed by the record
 * Id, so all lookups find a record's file by matching the name ending "{Id}.json". SaveRecord
 * creates or overwrites that file, and UpdateRecord is the same call. LoadAllRecords reads every
 * file, fills in fields left at their defaults and sorts the list, and LoadPendingRecords and the
 * resend helpers build on that list. I/O errors are logged and swallowed: callers get an empty
 * list, false, or no signal at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using ZenraTix.Models;

namespace ZenraTix.TransControls.MassSender;

/// <summary>
/// 发送记录管理器
/// </summary>
public class MassSendRecordManager
{
    /// <summary>
    /// 记录数据目录
    /// </summary>
    private static string GetRecordDir()
    {
        // The folder is created on demand, so callers can list or write files straight after this
        // call.
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            QiGlobal.ROOTPATH,
            "mass_send_records");
        if (!Directory.Exists(dir))
            Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// 保存一条记录
    /// </summary>
    public static void SaveRecord(MassSendRecord record)
    {
        try
        {
            string path;
            // Holding the lock across the lookup and the write keeps two concurrent saves of a new
            // record from each creating a differently timestamped file. Only SaveRecord takes this
            // lock.
            lock (RecordFileSync)
            {
                // If a file for this Id already exists, its name is reused, so the record is
                // overwritten and keeps its first timestamp.
                var existingPath = Directory.Exists(GetRecordDir())
                    ? Directory.GetFiles(GetRecordDir(), $"*{record.Id}.json").FirstOrDefault()
                    : null;
                // The name is StartTime, or the current time when StartTime is unset, formatted to
                // milliseconds, then an underscore, the Id and ".json".
                var fileName = existingPath != null
                    ? Path.GetFileName(existingPath)
                    : $"{(record.StartTime == default ? DateTime.Now : record.StartTime):yyyy-MM-dd_HHmmss_fff}_{record.Id}.json";
                path = Path.Combine(GetRecordDir(), fileName);

                var json = Newtonsoft.Json.JsonConvert.SerializeObject(record, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(path, json);
            }
            QiLog.info($"[MassSend] 发送记录已保存: {path}");
        }
        catch (Exception ex)
        {
            // A failed save is only logged, and the caller cannot tell that it failed.
            QiLog.error($"[MassSend] 保存记录失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 读取所有记录
    /// </summary>
    public static List<MassSendRecord> LoadAllRecords()
    {
        var records = new List<MassSendRecord>();
        try
        {
            var files = Directory.GetFiles(GetRecordDir(), "*.json");
            foreach (var f in files)
            {
                // Each file has its own try, so one unreadable or malformed file is skipped and
                // the rest still load.
                try
                {
                    var json = File.ReadAllText(f);
                    var record = Newtonsoft.Json.JsonConvert.DeserializeObject<MassSendRecord>(json);
                    if (record != null)
                    {
                        // Fields missing from a file are derived from the basic ones. For example,
                        // a blank Status becomes "已完成" when EndTime is set and "未开始" otherwise.
                        // ActualSendCount 0 with SuccessCount 3 becomes 3.
                        if (record.PlannedStartTime == default)
                            record.PlannedStartTime = record.StartTime;
                        if (record.ActualStartTime == null && record.StartTime != default)
                            record.ActualStartTime = record.StartTime;
                        if (record.ActualEndTime == null && record.EndTime != default)
                            record.ActualEndTime = record.EndTime;
                        if (string.IsNullOrWhiteSpace(record.TaskName))
                            record.TaskName = "未命名任务";
                        if (string.IsNullOrWhiteSpace(record.Status))
                            record.Status = record.EndTime != default ? "已完成" : "未开始";
                        if (record.ActualSendCount == 0 && record.SuccessCount > 0)
                            record.ActualSendCount = record.SuccessCount;
                        records.Add(record);
                    }
                }
                catch (Exception ex)
                {
                    QiLog.error($"[MassSend] 跳过损坏记录文件 {f}: {ex.Message}");
                }
            }
            // The list is ordered newest StartTime first, so records with an unset StartTime come
            // last.
            records.Sort((a, b) => b.StartTime.CompareTo(a.StartTime));
        }
        catch (Exception ex)
        {
            QiLog.error($"[MassSend] 读取记录失败: {ex.Message}");
        }
        return records;
    }

    /// <summary>
    /// 更新一条记录
    /// </summary>
    public static void UpdateRecord(MassSendRecord record)
    {
        SaveRecord(record);
    }

    /// <summary>
    /// 删除一条任务记录
    /// </summary>
    public static bool DeleteRecord(string recordId)
    {
        try
        {
            // Returns false both when no file matches the Id and when the delete throws.
            var existingPath = Directory.Exists(GetRecordDir())
                ? Directory.GetFiles(GetRecordDir(), $"*{recordId}.json").FirstOrDefault()
                : null;
            if (existingPath == null)
                return false;

            File.Delete(existingPath);
            return true;
        }
        catch (Exception ex)
        {
            QiLog.error($"[MassSend] 删除任务失败: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 获取待发送的记录（未开始/已暂停/执行中，且开始时间已到）
    /// </summary>
    public static List<MassSendRecord> LoadPendingRecords(DateTime? now = null)
    {
        // Callers can pass "now" to test against a fixed time. Otherwise the local clock is used.
        var current = now ?? DateTime.Now;
        // Only tasks that are not started, paused or running qualify, and only once their planned
        // start has passed. A record whose PlannedStartTime and StartTime are both unset stays
        // excluded.
        return LoadAllRecords()
            .Where(record =>
                (record.Status == "未开始" || record.Status == "已暂停" || record.Status == "执行中")
                && record.PlannedStartTime != default
                && record.PlannedStartTime <= current)
            .ToList();
    }

    /// <summary>
    /// 获取某条记录中发送失败的联系人列表
    /// </summary>
    public static List<MassContactInfo> GetFailedContacts(MassSendRecord record)
    {
        var result = new List<MassContactInfo>();
        // Every failed item becomes one contact marked selected, so a contact that failed twice
        // appears twice.
        foreach (var item in record.Items)
        {
            if (!item.Success)
            {
                result.Add(new MassContactInfo
                {
                    Name = item.ContactName,
                    Id = item.ContactId,
                    TabId = item.TabId,
                    TabTitle = item.TabTitle,
                    ContactType = string.IsNullOrWhiteSpace(item.ContactType) ? "contact" : item.ContactType,
                    IsManualInput = item.IsManualInput,
                    IsSelected = true
                });
            }
        }
        return result;
    }

    private static readonly object RecordFileSync = new();
}
