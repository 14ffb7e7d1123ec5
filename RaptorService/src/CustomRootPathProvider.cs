/*
 * Gives Nancy a fixed root directory: the constructor argument, or the built-in default path when
 * none is passed.
 */
using Nancy;

namespace RaptorService
{
    public class CustomRootPathProvider : IRootPathProvider
    {
        private string path = @"c:\dev\sandboxes\Raptor";

        public CustomRootPathProvider()
        {

        }

        public CustomRootPathProvider(string new_path)
        {
            path = new_path;
        }



        public string GetRootPath()
        {
            return this.path;
        }
    }
}
