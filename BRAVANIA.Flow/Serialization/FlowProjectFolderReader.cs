/*
 * Loads a Flow project from a directory. It reads the project.json index, checks the format
 * version and the required lists, then reads each device flow and each station's flows by bare
 * file name from the flows subfolder. Global variables come from variables/global.vars.json when
 * that file exists. Flow IDs, the main flow name and all action and system-slot bindings are
 * checked only after everything has been read. Variables are initialized after those checks, and
 * problems are raised as exceptions instead of being skipped.
 */
using Newtonsoft.Json;
using BRAVANIA.Flow.Models;
using System.Collections.Generic;
using System.IO;

namespace BRAVANIA.Flow.Serialization;

/// <summary>
/// 新工程目录格式读取器（无迁移）。失败全部抛出。
/// </summary>
public static class FlowProjectFolderReader
{
    public static FlowProject Load(string directory)
    {
        // The resolved full path becomes the project's Path and appears in every error message, so
        // a relative input is resolved against the current directory once, here.
        string fullDirectory = Path.GetFullPath(directory);
        string indexPath = Path.Combine(fullDirectory, "project.json");
        FlowProjectIndex index = ReadRequired<FlowProjectIndex>(indexPath);
        if (index.FormatVersion != "2.0" && index.FormatVersion != "3.0")
            throw new InvalidDataException($"不支持的 Flow 工程格式 '{index.FormatVersion}': {fullDirectory}");
        // Only null lists are rejected; empty lists are accepted and give a project with no flows
        // or stations.
        if (index.DeviceFlowFiles == null || index.Stations == null)
            throw new InvalidDataException($"Flow 工程索引缺少流程或工站列表: {fullDirectory}");

        // Null OpenTabs and SystemFlowBindings become empty collections, so the later validation
        // loop can iterate them without null checks.
        var project = new FlowProject
        {
            Id = index.Id,
            Name = index.Name,
            Path = fullDirectory,
            Version = index.Version,
            Description = index.Description,
            MachineTypeId = index.MachineTypeId,
            CreatedAt = index.CreatedAt,
            ModifiedAt = index.ModifiedAt,
            MainFlowName = index.MainFlowName,
            OpenTabs = index.OpenTabs ?? new List<string>(),
            SystemFlowBindings = index.SystemFlowBindings ?? new(),
        };

        var flowsDirectory = Path.Combine(fullDirectory, "flows");
        foreach (var file in index.DeviceFlowFiles)
            project.DeviceFlows.Add(ReadFlow(flowsDirectory, file));
        foreach (var stationIndex in index.Stations)
        {
            // A null station entry or a null flow list stops the whole load instead of being
            // skipped.
            if (stationIndex == null || stationIndex.FlowFiles == null)
                throw new InvalidDataException($"Flow 工站索引或流程列表为空: {fullDirectory}");
            var station = new FlowStation
            {
                Id = stationIndex.Id,
                EquipmentModuleId = stationIndex.EquipmentModuleId,
                StationKey = stationIndex.StationKey,
                Name = stationIndex.Name,
                ActionBindings = stationIndex.ActionBindings ?? new(),
                LocalVariables = stationIndex.LocalVariables ?? new(),
            };
            foreach (var file in stationIndex.FlowFiles)
                station.Flows.Add(ReadFlow(flowsDirectory, file));
            project.AddStation(station);
        }

        // 单文件 global.vars.json：缺失视为无全局变量
        var globalVarsFile = Path.Combine(fullDirectory, "variables", "global.vars.json");
        // Only a missing file is tolerated; a file that exists but is blank or invalid still
        // throws through ReadRequired.
        if (File.Exists(globalVarsFile))
            project.GlobalVariables = ReadRequired<List<FlowLocalVariable>>(globalVarsFile);
        // Validation runs only after every flow has been added, so the duplicate-ID check and the
        // binding lookups see the complete set; InitializeVariables then runs only on a project
        // that passed them.
        ValidateReferences(project, fullDirectory);
        project.InitializeVariables();
        return project;
    }

    private static FlowDef ReadFlow(string directory, string file)
    {
        // Accepts only a bare file name, so each flow file lies directly in the flows folder: for
        // example, 'main.json' passes, while 'sub/main.json', '..' or a rooted path throws.
        if (string.IsNullOrWhiteSpace(file) || file.Contains('/') || file.Contains('\\') ||
            Path.IsPathRooted(file) || file == "." || file == "..")
            throw new InvalidDataException($"Flow 文件名非法: '{file}'。");
        return ReadRequired<FlowDef>(Path.Combine(directory, file));
    }

    /// <summary>
    /// A missing file throws from File.ReadAllText. Whitespace-only content, a JSON null root and
    /// malformed JSON all become InvalidDataException, and malformed JSON keeps the JsonException
    /// as its inner exception.
    /// </summary>
    private static T ReadRequired<T>(string path)
    {
        string json = File.ReadAllText(path);
        if (string.IsNullOrWhiteSpace(json))
            throw new InvalidDataException($"Flow 文件为空: {path}");
        try
        {
            return JsonConvert.DeserializeObject<T>(json, FlowJsonSerialization.CreateParamValueSettings())
                   ?? throw new InvalidDataException($"Flow 文件根节点为空: {path}");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"Flow JSON 无效: {path}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Builds the set of flow IDs in one pass and rejects duplicates, then checks the main flow
    /// name and each station and system-slot binding against that set.
    /// </summary>
    private static void ValidateReferences(FlowProject project, string root)
    {
        var flowIds = new HashSet<System.Guid>();
        bool hasMain = false;
        foreach (var flow in project.AllFlows)
        {
            if (!flowIds.Add(flow.Id))
                throw new InvalidDataException($"Flow 工程包含重复 FlowId {flow.Id:D}: {root}");
            if (string.Equals(flow.Name, project.MainFlowName, System.StringComparison.Ordinal)) hasMain = true;
        }
        // The main flow must exist only when there is at least one flow and the name is not blank;
        // the name comparison is ordinal and case-sensitive.
        if (flowIds.Count > 0 && !string.IsNullOrWhiteSpace(project.MainFlowName) && !hasMain)
            throw new InvalidDataException($"Flow 主流程不存在 '{project.MainFlowName}': {root}");

        foreach (var station in project.Stations)
        {
            foreach (KeyValuePair<StationActionKey, BRAVANIA.Equipment.Actions.EquipmentActionBinding> binding in station.ActionBindings)
            {
                // A null binding value is treated like a reference to a flow that does not exist.
                if (binding.Value == null || !flowIds.Contains(binding.Value.FlowId))
                    throw new InvalidDataException($"工站 '{station.StationKey}' 动作 '{binding.Key}' 引用的流程不存在: {root}");
            }
        }

        foreach (KeyValuePair<SystemFlowSlot, BRAVANIA.Equipment.Actions.EquipmentActionBinding> binding in project.SystemFlowBindings)
        {
            if (binding.Value == null || !flowIds.Contains(binding.Value.FlowId))
                throw new InvalidDataException($"系统槽位 '{binding.Key}' 引用的流程不存在: {root}");
        }
    }
}
