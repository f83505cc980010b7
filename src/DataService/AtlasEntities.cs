/*
 * Maps the suite's OData data service for the WCF Data Services client. The context class turns
 * each entity set name into a query and queues new rows. The plain classes below are what feed
 * entries are read into and posted from. Queries are deferred: a request goes out only when one is
 * enumerated or executed, and queued rows reach the service only when SaveChanges runs on the
 * context. DataServiceKey names the properties that form each entity's key in its URI.
 */
namespace ZALNERO.Atlas.Adapter.DataService
{
    using System;
    using System.Collections.ObjectModel;
    using System.Data.Services.Client;
    using System.Data.Services.Common;

    /// <summary>
    /// The client of the suite's data service: one query per entity set, and the sets that the
    /// adapter adds to.
    /// </summary>
    public partial class AtlasEntities : DataServiceContext
    {
        /// <summary>
        /// Every set name below is resolved relative to this root URI.
        /// </summary>
        public AtlasEntities(Uri serviceRoot)
            : base(serviceRoot)
        {
        }

        /// <summary>
        /// Each get builds a new, unexecuted query; LINQ operators composed on it are sent as
        /// $filter, $orderby and the like once it is enumerated.
        /// </summary>
        public DataServiceQuery<Application> Application => this.CreateQuery<Application>("Application");

        public DataServiceQuery<Clinic> Clinic => this.CreateQuery<Clinic>("Clinic");

        public DataServiceQuery<Examiner> Examiner => this.CreateQuery<Examiner>("Examiner");

        public DataServiceQuery<Module> Module => this.CreateQuery<Module>("Module");

        public DataServiceQuery<Patient> Patient => this.CreateQuery<Patient>("Patient");

        public DataServiceQuery<Permission> Permission => this.CreateQuery<Permission>("Permission");

        public DataServiceQuery<PermissionGroup> PermissionGroup => this.CreateQuery<PermissionGroup>("PermissionGroup");

        public DataServiceQuery<Session> Session => this.CreateQuery<Session>("Session");

        public DataServiceQuery<User> User => this.CreateQuery<User>("User");

        /// <summary>
        /// AddObject only starts tracking the row as added under the Log set, and nothing is sent
        /// until SaveChanges; adding an object the context already tracks throws.
        /// </summary>
        public void AddToLog(Log log)
        {
            this.AddObject("Log", log);
        }

        public void AddToApplication(Application application)
        {
            this.AddObject("Application", application);
        }

        public void AddToModule(Module module)
        {
            this.AddObject("Module", module);
        }
    }

    [DataServiceKey("Id")]
    public partial class Log
    {
        public int Id { get; set; }

        public string CreateDate { get; set; }

        public int? Crud { get; set; }

        public string Info { get; set; }

        public string MachineName { get; set; }

        public int? PatientId { get; set; }

        public int? UserId { get; set; }

        public int? PermissionObjectId { get; set; }

        public int? ObjectId { get; set; }

        public string ApplicationId { get; set; }
    }

    [DataServiceKey("Id")]
    public partial class User
    {
        public int Id { get; set; }

        /// <summary>
        /// Starts empty rather than null. The client fills it only when the relation is loaded, for
        /// example with Expand or LoadProperty, so an empty list can also mean not loaded.
        /// </summary>
        public Collection<Group> Groups { get; set; } = new Collection<Group>();

        public Collection<Examiner> Examiner { get; set; } = new Collection<Examiner>();
    }

    [DataServiceKey("Id")]
    public partial class Group
    {
        public int Id { get; set; }
    }

    [DataServiceKey("Id")]
    public partial class Permission
    {
        public int Id { get; set; }

        public int Code { get; set; }
    }

    [DataServiceKey("GroupId", "PermissionId")]
    public partial class PermissionGroup
    {
        /// <summary>
        /// With two key properties, a PermissionGroup URI names both, as
        /// PermissionGroup(GroupId=1,PermissionId=2).
        /// </summary>
        public int GroupId { get; set; }

        public int PermissionId { get; set; }

        public bool? CanCreate { get; set; }

        public bool? CanRead { get; set; }

        public bool? CanUpdate { get; set; }

        public bool? CanDelete { get; set; }
    }

    [DataServiceKey("Id")]
    public partial class Patient
    {
        public int Id { get; set; }

        public Collection<Session> Sessions { get; set; } = new Collection<Session>();
    }

    [DataServiceKey("Id")]
    public partial class Examiner
    {
        public int Id { get; set; }
    }

    [DataServiceKey("Id")]
    public partial class Session
    {
        public int Id { get; set; }
    }

    [DataServiceKey("Id")]
    public partial class Clinic
    {
        public int Id { get; set; }
    }

    [DataServiceKey("Guid")]
    public partial class Application
    {
        /// <summary>
        /// The key is a Guid, so an Application URI takes the guid'...' literal form rather than a
        /// number.
        /// </summary>
        public Guid Guid { get; set; }

        public string HardwareName { get; set; }

        public string Manufacturer { get; set; }

        public string SoftwareName { get; set; }

        public string Version { get; set; }

        public Collection<Module> Modules { get; set; } = new Collection<Module>();
    }

    [DataServiceKey("Guid")]
    public partial class Module
    {
        public Guid Guid { get; set; }

        public string ModuleName { get; set; }
    }
}
