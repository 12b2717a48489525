using System.Linq;
using Library.SystemModels;

namespace Library
{
    /// <summary>A quest in a character's log, as packets carry it: whether it is tracked or done and each task's progress.</summary>
    public sealed class ClientUserQuest
    {
        public QuestInfo Quest;

        public int QuestIndex { get; set; }
        public bool Track { get; set; }
        public bool Completed { get; set; }
        public List<ClientUserQuestTask> Tasks { get; set; } = new List<ClientUserQuestTask>();

        [CompleteObject]
        public void Complete()
        {
            Quest = Globals.QuestInfoList.Binding.FirstOrDefault(x => x.Index == QuestIndex);
            foreach (ClientUserQuestTask task in Tasks)
                task.Task = Quest?.Tasks.FirstOrDefault(x => x.Index == task.TaskIndex);
        }
    }

    public sealed class ClientUserQuestTask
    {
        public QuestTask Task;

        public int TaskIndex { get; set; }
        public long Amount { get; set; }
    }
}
