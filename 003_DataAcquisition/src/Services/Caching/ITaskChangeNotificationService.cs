using System.Threading.Tasks;
using DataAcquisition.Services.DataAcquisition;
using DataAcquisition.Services.Dialogs;
using DataAcquisition.Views.Charts;

namespace DataAcquisition.Services.Caching;

/// <summary>
/// Interface pour la notification de changement de task
/// </summary>
public interface ITaskChangeNotificationService
{
    /// <summary>
    /// Notifie tous les charts qu'un changement de task est nécessaire
    /// </summary>
    /// <param name="oldTaskName">Task précédente</param>
    /// <param name="newTaskName">Nouvelle task</param>
    void NotifyTaskChanged(string? oldTaskName, string? newTaskName);
}
