/*
 * Sets up the Nancy web host for the service. The constructor loads the configuration, and every
 * root-dependent setting reads its Root afterwards. Startup registers that same ConfigManager
 * instance in the container and adds the ScannerRevCompare JSON converter. The root path provider
 * and the static content convention both resolve against this root.
 */
using Nancy;
using Nancy.Bootstrapper;
using Nancy.Diagnostics;
using Nancy.TinyIoc;
using RaptorCommon;
using System.IO;
using Nancy.Conventions;

namespace RaptorService
{
    public class Bootstrapper : DefaultNancyBootstrapper
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private ConfigManager mgr;

        public Bootstrapper()
        {
            this.mgr = new ConfigManager();
            mgr.LoadConfig();
            // If the saved root directory is missing on disk, Root is pointed at WeblinkUI under
            // the product path and saved, so later runs load that folder directly.
            if (!Directory.Exists(mgr.config.Root))
            {
                mgr.config.Root = System.IO.Path.Combine(ConfigManager.GetProductFilePath(), "WeblinkUI");
                mgr.SaveConfig();
            }
        }

        protected override void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
            StaticConfiguration.EnableRequestTracing = true; // Maybe not production
            base.ApplicationStartup(container, pipelines);
            // Registers the already loaded instance, so resolved consumers share the corrected
            // Root instead of building a fresh config.
            container.Register<ConfigManager>(this.mgr);
            Nancy.Json.JsonSettings.PrimitiveConverters.Add(new JsonConvertScannerRevCompareEnum());

            log.Debug("Web files directory: " + this.mgr.config.Root);

        }

        protected override IRootPathProvider RootPathProvider
        {
            get
            {
                return new CustomRootPathProvider(this.mgr.config.Root);
            }
        }

        protected override DiagnosticsConfiguration DiagnosticsConfiguration
        {
            get { return new DiagnosticsConfiguration { Password = @"<diagnostics-password>" }; }
        }

        protected override NancyInternalConfiguration InternalConfiguration
        {
            get
            {
                return NancyInternalConfiguration.Default;
            }

        }

        protected override void ConfigureConventions(NancyConventions nancyConventions)
        {
            base.ConfigureConventions(nancyConventions);
            // Clearing first drops Nancy's default static conventions, leaving only the web
            // directory mapping below.
            nancyConventions.StaticContentsConventions.Clear();
            nancyConventions.StaticContentsConventions.Add(StaticContentConventionBuilder.AddDirectory("", "/web"));

        }


    }

}
