/*
 * Declares an empty worker class that has only a do-nothing public constructor.
 */
namespace CustomerPlugin.Source
{
    class InstallBgWorker 
    {
        public InstallBgWorker()
        {

        }
    }
}
