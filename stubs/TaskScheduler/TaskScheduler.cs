/*
 * STAND-IN for the Windows Task Scheduler service (a Windows-only host reached through COM). The
 * tasks, each with its folder, name and state, are kept in tasks.json in the stand-in folder
 * (StubHome); the diagnostic engine stand-in creates and deletes them there.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Stubs;

namespace TaskScheduler
{
    internal sealed class StoredTask
    {
        public string Folder { get; set; }
        public string Name { get; set; }
        public _TASK_STATE State { get; set; }
    }

    internal static class TaskStore
    {
        private static string File => StubHome.PathOf("tasks.json");

        internal static List<StoredTask> All() =>
            System.IO.File.Exists(File) ? JsonConvert.DeserializeObject<List<StoredTask>>(System.IO.File.ReadAllText(File)) : new List<StoredTask>();

        internal static void Save(string folder, string name, _TASK_STATE state)
        {
            var tasks = All();
            tasks.RemoveAll(t => t.Folder == folder && t.Name == name);
            tasks.Add(new StoredTask { Folder = folder, Name = name, State = state });
            System.IO.File.WriteAllText(File, JsonConvert.SerializeObject(tasks, Formatting.Indented));
        }

        /// <summary>Deletes the tasks of a folder and returns how many there were.</summary>
        internal static int DeleteFolderTasks(string folder)
        {
            var tasks = All();
            var count = tasks.RemoveAll(t => t.Folder == folder);
            System.IO.File.WriteAllText(File, JsonConvert.SerializeObject(tasks, Formatting.Indented));
            return count;
        }
    }

    public class TaskScheduler : ITaskService
    {
        public string TargetServer { get; private set; }

        /// <summary>
        /// Ignores all four arguments and always targets localhost, unlike Task Scheduler, which
        /// connects to the named computer with the given credentials.
        /// </summary>
        public void Connect(object serverName, object user, object domain, object password) => TargetServer = "localhost";

        /// <summary>
        /// Returns a folder for any path, whereas Task Scheduler fails for a folder that does not
        /// exist.
        /// </summary>
        public ITaskFolder GetFolder(string Path) => new Folder(Path);

        private sealed class Folder : ITaskFolder
        {
            internal Folder(string path) { Path = path; }

            public string Path { get; }

            /// <summary>
            /// The flags argument is ignored, whereas Task Scheduler leaves hidden tasks out unless
            /// asked.
            /// </summary>
            public IRegisteredTaskCollection GetTasks(int flags) =>
                new Collection(TaskStore.All().Where(t => t.Folder == Path).Select(t => (IRegisteredTask)new Task(t, Path)).ToList());
        }

        private sealed class Collection : IRegisteredTaskCollection
        {
            private readonly List<IRegisteredTask> tasks;

            internal Collection(List<IRegisteredTask> tasks) { this.tasks = tasks; }

            public int Count => tasks.Count;

            public IEnumerator GetEnumerator() => tasks.GetEnumerator();
        }

        private sealed class Task : IRegisteredTask
        {
            private readonly StoredTask task;
            private readonly string folder;

            internal Task(StoredTask task, string folder) { this.task = task; this.folder = folder; }

            public string Name => task.Name;
            public string Path => "\\" + folder + "\\" + task.Name;
            public _TASK_STATE State => task.State;
        }
    }
}
