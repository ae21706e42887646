/*
 * Registers BotWorkerApiHelper as a singleton, so one instance is shared for the container's
 * lifetime, and returns the collection so calls can be chained.
 */
using Microsoft.Extensions.DependencyInjection;

namespace BotWorker.Extents
{
    public static class ServiceCollectionExtent
    { 
        public static IServiceCollection RegisterBotApiHelper(this IServiceCollection services)
        {
            return services.AddSingleton<BotWorkerApiHelper>();
        }
    }
}
