/*
 * Container lookup contract for a single service, a keyed service, or every registration of a
 * type.
 */
using System.Collections.Generic;

namespace Calabash.Common
{
    public interface ICalabashServiceProvider
    {
        T GetService<T>();

        T GetService<T>(string key);

        IEnumerable<T> GetServices<T>();
    }
}
