/*
 * Copies CynoTo.exe and its config into a new temp directory for each test, and Dispose deletes
 * that directory. Each test runs ProjectInstaller.Commit with SqlServerName, InstallDirectory and
 * AssemblyPath as context parameters and then inspects the copied config. The checks are: the
 * module and master connection strings reach appSettings and the NHibernate property; an empty
 * server name is refused with the file left unchanged; and a config missing the NHibernate
 * property makes Commit throw.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Xml;
using Xunit;

namespace LocksmithService.Tests
{
    public class ProjectInstallerTests : IDisposable
    {
        /// <summary>
        /// The GUID name keeps directories from parallel or earlier runs apart. xUnit creates a new
        /// instance for each test, so each test gets its own directory.
        /// </summary>
        private readonly string installDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string configFile;

        public ProjectInstallerTests()
        {
            Directory.CreateDirectory(installDirectory);
            foreach (var name in new[] {"CynoTo.exe", "CynoTo.exe.config"})
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(installDirectory, name));
            }
            configFile = Path.Combine(installDirectory, "CynoTo.exe.config");
        }

        public void Dispose()
        {
            Directory.Delete(installDirectory, true);
        }

        private void Commit(string sqlServerName)
        {
            var installer = new ProjectInstaller { Context = new InstallContext() };
            installer.Context.Parameters["SqlServerName"] = sqlServerName;
            // InstallDirectory is passed with a trailing separator.
            installer.Context.Parameters["InstallDirectory"] = installDirectory + Path.DirectorySeparatorChar;
            installer.Context.Parameters["AssemblyPath"] = Path.Combine(installDirectory, "CynoTo.exe");
            installer.Commit(new Hashtable());
        }

        private XmlDocument LoadConfig()
        {
            var doc = new XmlDocument();
            doc.Load(configFile);
            return doc;
        }

        private static XmlNode ConnectionStringProperty(XmlDocument doc)
        {
            var nsmgr = new XmlNamespaceManager(doc.NameTable);
            // The NHibernate section has its own default namespace, so the XPath needs a prefix
            // bound to it; an unprefixed query would match nothing.
            nsmgr.AddNamespace("hc", "urn:nhibernate-configuration-2.2");
            return doc.SelectSingleNode("//hc:property[@name='connection.connection_string']", nsmgr);
        }

        [Theory]
        [InlineData(@"HOST\INST", @"Data Source=HOST\INST")]
        [InlineData("HOST", "Data Source=HOST")]
        public void CommitWritesConnectionStrings(string sqlServerName, string dataSource)
        {
            Commit(sqlServerName);

            var doc = LoadConfig();
            // The same module string is expected both in appSettings and in the NHibernate
            // property.
            var module = $"{dataSource};Initial Catalog=MIVITEC;Integrated Security=True";
            Assert.Equal(module, doc.SelectSingleNode("/configuration/appSettings/add[@key='dbConnection']/@value").Value);
            Assert.Equal($"{dataSource};Initial Catalog=master;Integrated Security=True",
                doc.SelectSingleNode("/configuration/appSettings/add[@key='dbMasterConnection']/@value").Value);
            Assert.Equal(module, ConnectionStringProperty(doc).InnerText);
        }

        [Fact]
        public void CommitRefusesEmptySqlServerNameAndLeavesConfig()
        {
            var before = File.ReadAllText(configFile);

            var ex = Assert.Throws<ArgumentException>(() => Commit(""));

            // The message shows the rejected name inside brackets, which stay empty here.
            Assert.Equal("An invalid SQL Server instance name was passed in []", ex.Message);
            // Comparing the whole text shows the config was not rewritten.
            Assert.Equal(before, File.ReadAllText(configFile));
        }

        [Fact]
        public void CommitFailsWithoutNHibernateConnectionProperty()
        {
            var doc = LoadConfig();
            var property = ConnectionStringProperty(doc);
            // The property is removed and the file saved before Commit reads it.
            property.ParentNode.RemoveChild(property);
            doc.Save(configFile);

            Assert.Throws<ArgumentException>(() => Commit("HOST"));
        }
    }
}
