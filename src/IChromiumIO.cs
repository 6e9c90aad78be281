/*
 * Asynchronous contract: read one message as text, write any object payload.
 */
using System.Threading.Tasks;

namespace com.normenex.ehri.nmhost
{
    public interface IChromiumIO
    {
        Task<string> Read();

        Task Write(object payload);
    }
}
