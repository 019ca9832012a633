// The task host: does the part of the phone's background-task infrastructure. Creates the task named on the command
// line from the component, runs it with a BackgroundTaskInstance and waits until the task completes its deferral.
using System;
using System.Linq;
using SenseSettingsBackgroundTask;
using Windows.ApplicationModel.Background;

// Tasks are keyed by bare type name; two exported tasks sharing one name would make ToDictionary
// throw.
var tasks = typeof(MarketplaceUpdateTask).Assembly.GetExportedTypes()
    .Where(type => typeof(IBackgroundTask).IsAssignableFrom(type))
    .ToDictionary(type => type.Name);

if (args.Length != 1 || !tasks.TryGetValue(args[0], out Type taskType))
{
    Console.Error.WriteLine("Usage: TaskHost <task>, the task one of: " + string.Join(", ", tasks.Keys));
    return 1;
}

var instance = new BackgroundTaskInstance();
((IBackgroundTask)Activator.CreateInstance(taskType)).Run(instance);
// Blocks until the task completes a deferral it took.
instance.WaitForCompletion();
return 0;
