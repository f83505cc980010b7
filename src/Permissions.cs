/*
 * Answers create, read, update and delete questions for the current user by joining the user's
 * groups, permission-group rows and permission rows taken from the adapter's data service
 * entities. Both constructors load these lists at once and then subscribe to adapter events. The
 * lists are reloaded when the user changes, or when a data change touches datasets, permission
 * groups or workflows. GetPermission refreshes only the group list on each call before combining
 * the flags, and the Has methods each test one bit of its result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZALNERO.Atlas.Adapter.DataService;
using ZALNERO.Atlas.Interface;

namespace ZALNERO.Atlas.Adapter
{
    public class Permissions : IPermissions
    {
        private IAtlasAdapter adapter;
        private readonly IAdapterModel adapterModel;
        /// <summary>
        /// Resolves the adapter lazily. The adapter constructor sets the field directly, while the
        /// model constructor fetches it from the model on first use and caches it.
        /// </summary>
        private IAtlasAdapter Adapter => adapter ??=  adapterModel.Adapter;

        public Permissions(IAtlasAdapter adapter)
        {
            this.adapter = adapter;
            LoadEntities();
            Adapter.DataChanged += AdapterOnDataChanged;
            Adapter.UserChanged += (sender, id) => LoadEntities();
        }

        public Permissions(IAdapterModel adapterModel)
        {
            this.adapterModel = adapterModel;
            LoadEntities();
            Adapter.DataChanged += AdapterOnDataChanged;
            Adapter.UserChanged += (sender, id) => LoadEntities();
        }

        private void AdapterOnDataChanged(object sender, IHaveChanged data)
        {
            // A bitwise overlap with any of the three object flags triggers a reload. Null change
            // data is ignored.
            if (data != null && (data.PermissionObjectId & (int)(PermissionObject.Dataset | PermissionObject.PermissionGroup | PermissionObject.Workflow)) != 0)
            {
                LoadEntities();
            }
        }

        private void LoadEntities()
        {
            Adapter.Entities.TryLoadProperty(Adapter.CurrentUser, nameof(User.Groups));

            // With no current user, the group list becomes empty rather than null.
            groups = Adapter.CurrentUser?.Groups.ToList() ?? new List<Group>();
            if (Adapter.Entities != null)
            {
                try
                {
                    var mergeOption = Adapter.Entities.MergeOption;
                    // PreserveChanges stops query results from overwriting locally changed entity
                    // values. The finally block restores the caller's option even if a query
                    // throws.
                    Adapter.Entities.MergeOption = System.Data.Services.Client.MergeOption.PreserveChanges;
                    try
                    {
                        permissions = Adapter.Entities.Permission.ToList();
                        permissionsGroups = Adapter.Entities.PermissionGroup.ToList();
                    }
                    finally
                    {
                        Adapter.Entities.MergeOption = mergeOption;
                    }
                }
                catch (Exception e)
                {
                    // Query and transport failures are swallowed, so the previously loaded lists
                    // stay in place, empty when no load has succeeded yet. Any other exception is
                    // rethrown.
                    if (!(e is System.Data.Services.Client.DataServiceQueryException) &&
                        !(e is System.Net.WebException))
                        throw;
                }

            }
        }
        private IEnumerable<Group> groups;
        private IEnumerable<Permission> permissions = new List<Permission>();
        private IEnumerable<PermissionGroup> permissionsGroups = new List<PermissionGroup>();

        public Crud GetPermission(PermissionObject obj)
        {
            var mergeOption = Adapter.Entities.MergeOption;
            Adapter.Entities.MergeOption = System.Data.Services.Client.MergeOption.PreserveChanges;
            try
            {
                Adapter.Entities.TryLoadProperty(Adapter.CurrentUser, nameof(User.Groups));

                groups = Adapter.CurrentUser?.Groups.ToList() ?? new List<Group>();

            }
            finally
            {
                Adapter.Entities.MergeOption = mergeOption;
            }



            // Offline or anonymous use grants nothing, even though the group list was just
            // refreshed.
            if (!Adapter.ConnectedRemotely || Adapter.CurrentUser == null)
                return Crud.None;
            // Keeps permissions whose Code shares a bit with obj, then groups the matching
            // permission-group rows by that code.
            var result = (from g in groups
                      join pg in permissionsGroups on g.Id equals pg.GroupId
                      join p in permissions on pg.PermissionId equals p.Id
                      where (p.Code & (int)obj) != 0
                      group pg by p.Code into w
                      select
                          new
                          {
                              // Turns each row into a bit mask: Create is 1, Read 2, Update 4 and
                              // Delete 8. A nullable flag counts only when it is true.
                              Permissions = from o in w
                                            let permissionCode = (o.CanCreate == true ? 1 : 0) +
                                                                 (o.CanRead == true ? 2 : 0) +
                                                                 (o.CanUpdate == true ? 4 : 0) +
                                                                 (o.CanDelete == true ? 8 : 0)
                                            select new { Crud = permissionCode },
                              w.Key
                          }).ToList();
            // This check is needed because the aggregation below starts from 15, so an empty
            // result would otherwise grant every right.
            if (result.Count == 0)
                return Crud.None;


            // Within one code, the grants from all of the user's groups are ORed together. Across
            // codes, the results are ANDed starting from 15. For example, code A with masks 1 and
            // 2 gives 3, and code B with 6 gives 6, so 3 & 6 = 2, which is Read only.
            int permission = result.Select(g => g.Permissions.Aggregate(0, (current, c) => current | c.Crud)).Aggregate(15, (current1, a) => current1 & a);
            return (Crud)permission;
        }

        public bool HasCreate(PermissionObject obj)
        {
            return (GetPermission(obj) & Crud.Create) != 0;
        }

        public bool HasRead(PermissionObject obj)
        {
            return (GetPermission(obj) & Crud.Read) != 0;
        }

        public bool HasUpdate(PermissionObject obj)
        {
            return (GetPermission(obj) & Crud.Update) != 0;
        }

        public bool HasDelete(PermissionObject obj)
        {
            return (GetPermission(obj) & Crud.Delete) != 0;
        }

        public static IEnumerable<Enum> GetFlags(Enum input)
        {
            // Returns each defined value of the input's enum type that is set in input. Because
            // HasFlag is true for zero, a zero-valued member is always included.
            return Enum.GetValues(input.GetType()).Cast<Enum>().Where(input.HasFlag);
        }

        public bool HasCurrentUserPermissionGroup()
        {
            if (!Adapter.ConnectedRemotely || Adapter.CurrentUser == null)
            {
                return false;
            }

            // Reloads first so that the group count reflects the latest data.
            LoadEntities();

            return Adapter.CurrentUser.Groups.Count > 0;
        }
    }
}
