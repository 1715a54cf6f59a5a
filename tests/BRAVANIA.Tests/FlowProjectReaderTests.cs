/*
 * Builds throwaway project folders on disk and checks that FlowProjectFolderReader.Load turns them
 * into a project with device flows, stations and variables, and that it throws
 * InvalidDataException for malformed indexes or flow files. Index produces a valid project.json in
 * memory, each case may change it, and Write lays it out beside fixed flow and variable files
 * before Load reads the folder.
 */
using BRAVANIA.Flow.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BRAVANIA.Tests;

public class FlowProjectReaderTests
{
    /// <summary>
    /// Flow ids shared by the index bindings and the flow files that Write produces, so the
    /// references in project.json resolve; both are new on each test run.
    /// </summary>
    private static readonly Guid Dev = Guid.NewGuid(), Main = Guid.NewGuid();

    /// <summary>
    /// Valid index: one device flow file bound to the Initialize system slot, and one station S1
    /// whose Run action points at the main flow, with an Int variable stored as the string "7". A
    /// new object is returned on each call, so one case's edits never reach the next.
    /// </summary>
    private static JObject Index() => JObject.FromObject(new
    {
        FormatVersion = "3.0",
        Name = "Demo",
        MainFlowName = "Main",
        DeviceFlowFiles = new[] { "dev.json" },
        SystemFlowBindings = new { Initialize = new { FlowId = Dev } },
        Stations = new[]
        {
            new
            {
                StationKey = "S1",
                FlowFiles = new[] { "main.json" },
                ActionBindings = new { Run = new { FlowId = Main } },
                LocalVariables = new[] { new { Name = "count", Type = "Int", Value = "7" } },
            },
        },
    });

    /// <summary>
    /// Writes project.json, the two flow files and variables/global.vars.json into a new temp
    /// directory. The optional edit runs last, so a case can overwrite any of these defaults.
    /// </summary>
    private static string Write(JObject index, Action<string>? edit = null)
    {
        var dir = Directory.CreateTempSubdirectory("flowproj").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "flows"));
        Directory.CreateDirectory(Path.Combine(dir, "variables"));
        File.WriteAllText(Path.Combine(dir, "project.json"), index.ToString());
        File.WriteAllText(Path.Combine(dir, "flows", "dev.json"), JsonConvert.SerializeObject(new { Id = Dev, Name = "Device" }));
        File.WriteAllText(Path.Combine(dir, "flows", "main.json"), JsonConvert.SerializeObject(new { Id = Main, Name = "Main" }));
        File.WriteAllText(Path.Combine(dir, "variables", "global.vars.json"), "[{\"Name\":\"speed\",\"Type\":\"Double\",\"Value\":\"1.5\"}]");
        edit?.Invoke(dir);
        return dir;
    }

    [Fact]
    public void Load_ReadsFlowsStationsAndVariables()
    {
        var dir = Write(Index());

        var project = FlowProjectFolderReader.Load(dir);

        // The project path is expected in the form Path.GetFullPath gives for the folder.
        Assert.Equal((Path.GetFullPath(dir), "Demo"), (project.Path, project.Name));
        Assert.Equal(Dev, Assert.Single(project.DeviceFlows).Id);
        var station = Assert.Single(project.Stations);
        Assert.Equal((Main, "S1"), (Assert.Single(station.Flows).Id, station.StationKey));
        // Values stored as strings come back typed: "1.5" as a double, "7" as an int.
        Assert.Equal(1.5, project.Variables["speed"].Value);
        Assert.Equal(7, station.Variables["count"].Value);
    }

    [Fact]
    public void Load_RejectsBadProjects()
    {
        // Each case changes either the index or the written files and names a fragment expected in
        // the exception message. Both missing-list cases expect the same fragment. Pointing the
        // station at dev.json puts Dev in the project twice, once as a device flow and once as a
        // station flow.
        var cases = new (Action<JObject>? Index, Action<string>? Files, string Message)[]
        {
            (i => i["FormatVersion"] = "3", null, "不支持的"),
            (i => i.Remove("Stations"), null, "缺少流程或工站列表"),
            (i => i.Remove("DeviceFlowFiles"), null, "缺少流程或工站列表"),
            (i => i["Stations"]![0]!["FlowFiles"] = null, null, "工站索引或流程列表为空"),
            (i => i["DeviceFlowFiles"] = new JArray("../dev.json"), null, "文件名非法"),
            (i => i["Stations"]![0]!["FlowFiles"] = new JArray("dev.json"), null, "重复 FlowId"),
            (i => i["MainFlowName"] = "Nope", null, "主流程不存在"),
            (i => i["Stations"]![0]!["ActionBindings"]!["Run"]!["FlowId"] = Guid.NewGuid(), null, "动作 'Run' 引用的流程不存在"),
            (i => i["SystemFlowBindings"]!["Initialize"] = null, null, "系统槽位 'Initialize'"),
            (null, d => File.WriteAllText(Path.Combine(d, "flows", "main.json"), " "), "文件为空"),
            (null, d => File.WriteAllText(Path.Combine(d, "flows", "main.json"), "{ broken"), "JSON 无效"),
        };

        // Every case starts from a fresh index and its own folder, so the cases stay independent.
        foreach (var (editIndex, editFiles, message) in cases)
        {
            var index = Index();
            editIndex?.Invoke(index);
            var dir = Write(index, editFiles);
            Assert.Contains(message, Assert.Throws<InvalidDataException>(() => FlowProjectFolderReader.Load(dir)).Message);
        }
    }
}
