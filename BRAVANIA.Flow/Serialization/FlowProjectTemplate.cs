/*
 * Loads a standard project from a folder relative to a plugin assembly's location. It keeps that
 * folder inside the assembly's directory, runs the folder reader, and checks that the project has
 * the expected ID, machine type and an existing main flow. It returns the project with its Path
 * cleared.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BRAVANIA.Flow.Models;

namespace BRAVANIA.Flow.Serialization;

/// <summary>
/// 从插件程序集相对模板目录读取标准 Flow 工程。
/// </summary>
public static class FlowProjectTemplate
{
    public static FlowProject Load(Assembly assembly, string relativeDirectory, string machineId, Guid projectId)
    {
        var baseDirectory = Path.GetDirectoryName(assembly.Location);
        if (string.IsNullOrWhiteSpace(baseDirectory))
            throw new InvalidOperationException($"无法确定插件目录: {assembly.FullName}");
        if (Path.IsPathRooted(relativeDirectory))
            throw new ArgumentException("模板目录必须相对于插件目录。", nameof(relativeDirectory));
        var full = Path.GetFullPath(Path.Combine(baseDirectory, relativeDirectory));
        var trimmedBase = Path.TrimEndingDirectorySeparator(baseDirectory);
        // Comparing against the base plus a separator rejects paths that climb out with '..' and
        // also the base directory itself; an empty relative path resolves to the base and fails.
        // The comparison ignores case.
        if (!full.StartsWith(trimmedBase + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("模板目录不能超出插件目录。", nameof(relativeDirectory));
        FlowProject project = FlowProjectFolderReader.Load(full);
        if (project.Id != projectId || !string.Equals(project.MachineTypeId, machineId, StringComparison.Ordinal))
            throw new InvalidDataException($"Flow 模板身份不符，期望机型 {machineId}、项目 {projectId:D}: {full}");
        // This check is stricter than the reader's: it also fails for a project with no flows and
        // for a blank main flow name that matches no flow.
        if (!project.AllFlows.Any(flow => string.Equals(flow.Name, project.MainFlowName, StringComparison.Ordinal)))
            throw new InvalidDataException($"Flow 模板主流程不存在 '{project.MainFlowName}': {full}");

        // Clearing Path leaves the returned project without the template folder as its location.
        project.Path = string.Empty;
        return project;
    }
}
