/*
 * Maintains file-manager records through three kinds of operation. Two one-off migrations move
 * rows from the older upload and download tables into wp_file_manager and wp_file_agent. A lookup
 * returns the files granted to a manual group, and a filtered listing returns files for a caller.
 * Both public GetFiles overloads funnel into one private query that optionally restricts by the
 * caller's group scope and by file ids, then hands paging and totalRows to QueryUtils.List.
 */
using System.Collections.Generic;
using NHibernate.Criterion;
using Miletia.Dao.Grids;
using Miletia.Dao.Utils;
using Miletia.Manager.Common.Domain.File;
using Miletia.Manager.Common.Domain.Groups;

namespace Miletia.Dao.Repository.File
{
    /// <summary>
    /// Dao implementation of the <see cref="DaoFileBase{T,TK}"/> base class for the <see cref="FileManagerPoco"/>.
    /// </summary>
    public class DaoFileManager : DaoFileBase<FileManagerPoco, int>
    {
        public DaoFileManager(DaoTransaction transaction) : base(transaction)
        {
        }

        public void UpdateUploadFileToNewModel()
        {
            // Rows are copied before the source table is emptied; reversing the two statements
            // would lose them, and each runs as its own ExecuteUpdate.
            session.CreateSQLQuery("INSERT INTO wp_file_manager (FileBasePoco_id) SELECT FileBasePoco_id FROM wp_file_upload").ExecuteUpdate();
            session.CreateSQLQuery("Delete FROM wp_file_upload").ExecuteUpdate();
        }

        public void UpdateDownloadFileToNewModel()
        {
            // Uses the same copy-then-delete order, carrying Response_Id across with each file id.
            session.CreateSQLQuery("INSERT INTO wp_file_agent (FileBasePoco_id, Response_Id) SELECT FileBasePoco_id, Response_Id FROM wp_file_download").ExecuteUpdate();
            session.CreateSQLQuery("Delete FROM wp_file_download").ExecuteUpdate();
        }

        public IList<FileManagerPoco> GetFilesInGroup(GroupManual group)
        {
            FileManagerPoco alias = null;
            GroupManual fileGroupAlias = null;
            var criteria = QueryUtils.CreateCriteria(session, () => alias);
            // Joins the files to their granted groups under fileGroupAlias and keeps those granted
            // the given group's id; a null group throws.
            return QueryUtils.CreateCriteria(criteria, () => alias.GroupsGranted, () => fileGroupAlias)
                .Add(Restrictions.Eq(Projections.Property( () => fileGroupAlias.Id), group.Id)).List<FileManagerPoco>();
        }

        public IList<FileManagerPoco> GetFiles(int[] scope, int[] fileIds = null)
        {
            // The total row count is discarded here, and no grid parameters are passed.
            return GetFiles(scope, fileIds, null, out var _);
        }

        public IList<FileManagerPoco> GetFiles(int[] scope, GridParameters gridParameters, out int totalRows)
        {
            return GetFiles(scope, null, gridParameters, out totalRows);
        }

        /// <summary>
        /// Recupera i filePoco presenti per la gestione
        /// </summary>
        /// <param name="scope"></param>
        /// <param name="fileIds"></param>
        /// <returns></returns>
        private IList<FileManagerPoco> GetFiles(int[] scope, int[] fileIds, GridParameters gridParameters, out int totalRows)
        {
            FileManagerPoco alias = null;

            DetachedCriteria criteria =
                QueryUtils.CreateQuery(() => alias);

            // A null scope means no group restriction. Otherwise a file passes when a correlated
            // subquery finds it granted to the root group or to any group id in scope, so
            // root-group files appear even for an empty scope array.
            if (scope != null)
            {
                FileManagerPoco filePoco = null;
                GroupManual fileGroupManual = null;

                DetachedCriteria fileGroupCriteria = QueryUtils
                    .CreateCriteria<GroupManual>(QueryUtils.CreateSubQuery(() => filePoco)
                        .SetProjection(Projections.Property(() => filePoco.Id))
                        .Add(Restrictions.EqProperty(
                            Projections.Property(() => alias.Id),
                            Projections.Property(() => filePoco.Id))), () => filePoco.GroupsGranted, () => fileGroupManual)
                    .Add(
                        Restrictions.Disjunction()
                            .Add(Restrictions.Eq(
                                Projections.Property(() => fileGroupManual.Name),
                                GroupManual.ROOT_GROUP)
                            )
                            .Add(
                                QueryUtils.In(() => fileGroupManual.Id, scope)
                            ));

                criteria.Add(
                    Subqueries.Exists(fileGroupCriteria));
            }

            // A null fileIds applies no id filter.
            if (fileIds != null)
            {
                criteria.Add(Restrictions.In(
                    Projections.Property(() => alias.Id),
                    fileIds));
            }


            return QueryUtils.List(criteria, () => alias, session, out totalRows, gridParameters);

        }
    }
}
