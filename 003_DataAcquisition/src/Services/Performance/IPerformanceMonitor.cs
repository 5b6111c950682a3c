using System.Threading.Tasks;

namespace DataAcquisition.Services.Performance
{
    public interface IPerformanceMonitor
    {
        /// <summary>
        /// Démarre le monitoring des performances
        /// </summary>
        void Start();

        /// <summary>
        /// Arrête le monitoring des performances
        /// </summary>
        void Stop();

        /// <summary>
        /// Récupère les métriques actuelles (synchrone)
        /// </summary>
        string GetMetrics();

        /// <summary>
        /// Récupère l'usage CPU actuel (synchrone, bloquant)
        /// </summary>
        double GetCPUUsage();

        /// <summary>
        /// Récupère l'usage CPU actuel de manière asynchrone (non-bloquant)
        /// </summary>
        Task<double> GetCpuUsageAsync();
        /// <summary>
        /// Last measured CPU value, read without triggering a new measurement, unlike GetCPUUsage
        /// which blocks.
        /// </summary>
        double CpuUsage { get; }

        /// <summary>
        /// Récupère la charge CPU du processus courant (synchrone rapide)
        /// </summary>
        double GetCpuLoad();
        /// <summary>
        /// Récupère le pourcentage d'utilisation CPU (synchrone, 0-100)
        /// </summary>
        double GetProcessorUsage();
    }
}
