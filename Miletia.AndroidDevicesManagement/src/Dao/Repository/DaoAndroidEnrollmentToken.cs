/*
 * Reads enrollment token records through NHibernate criteria queries: a lookup by name that
 * returns the mapped entity, a single-token UI lookup scoped to a policy, a paged, searchable and
 * sortable UI listing, and a list of tokens whose expiration lies before the current UTC time.
 * Both UI queries inner-join each token to its enterprise and its policy and keep only enterprises
 * that are enabled and ready. They project columns straight into a flat model and read the QR code
 * and code out of the stored raw JSON with SQL Server OPENJSON. The listing builds one shared
 * criteria, then clones it into a page query and a count query that run as batched futures. Save
 * and Update pass through the base class, which stamps the dates.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;

using Miletia.AndroidDevicesManagement.Dao.Models;
using Miletia.AndroidDevicesManagement.Dao.Pocos;
using Miletia.Common.Utils;
using Miletia.Dao;
using Miletia.Dao.Models;
using Miletia.Dao.Repository;
using Miletia.Dao.Utils;

namespace Miletia.AndroidDevicesManagement.Dao.Repository
{
    /// <summary>
    /// DAO for <see cref="AndroidEnrollmentTokenPoco"/>
    /// </summary>
    public class DaoAndroidEnrollmentToken : DaoGapi<AndroidEnrollmentTokenPoco>
    {
        public DaoAndroidEnrollmentToken(DaoTransaction transaction)
            : base(transaction) { }

        /// <summary>
        /// Returns the token whose Name equals the argument, or null when none matches;
        /// UniqueResult throws if several rows match. A blank or whitespace name is rejected with
        /// ArgumentNullException even when it isn't null.
        /// </summary>
        public AndroidEnrollmentTokenPoco Get(string enrollmentTokenName)
        {
            if (String.IsNullOrWhiteSpace(enrollmentTokenName))
            {
                throw new ArgumentNullException(nameof(enrollmentTokenName));
            }

            // Alias variables stay null and are only read inside expression trees to name query
            // aliases, so they are never dereferenced.
            AndroidEnrollmentTokenPoco androidEnrollmentTokenPoco = null;

            return QueryUtils.CreateCriteria(this.session, () => androidEnrollmentTokenPoco)
                .Add(Restrictions.Eq(Projections.Property(() => androidEnrollmentTokenPoco.Name), enrollmentTokenName))
                .UniqueResult<AndroidEnrollmentTokenPoco>();
        }

        /// <summary>
        /// Returns null when no token has this name under this policy in an enabled, ready
        /// enterprise, so a token of a disabled enterprise reads as absent.
        /// </summary>
        public AndroidEnrollmentTokenModel GetForUi(AndroidPolicyPoco androidPolicyPoco, string enrollmentTokenName)
        {
            if (null == androidPolicyPoco)
            {
                throw new ArgumentNullException(nameof(androidPolicyPoco));
            }

            // A non-positive Id is rejected because the query filters on the policy's Id rather
            // than on the object itself.
            if (androidPolicyPoco.Id <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(androidPolicyPoco), $"{nameof(androidPolicyPoco)}.Id should be greater than 0");
            }

            if (String.IsNullOrWhiteSpace(enrollmentTokenName))
            {
                throw new ArgumentNullException(nameof(enrollmentTokenName));
            }

            // The model alias only supplies property names for the projections, which AliasToBean
            // uses to fill a new model.
            AndroidEnrollmentTokenModel androidEnrollmentTokenModel = null;
            AndroidEnrollmentTokenPoco androidEnrollmentTokenPoco = null;
            AndroidEnterprisePoco androidEnrollmentTokenEnterprisePoco = null;
            AndroidPolicyPoco androidEnrollmentTokenPolicyPoco = null;

            // CreateCriteria on an association makes an inner join, so a token lacking an
            // enterprise or a policy is never returned.
            var criteria = QueryUtils
                .CreateCriteria(this.session, () => androidEnrollmentTokenPoco)
                .CreateCriteria(() => androidEnrollmentTokenPoco.AndroidEnterprise, () => androidEnrollmentTokenEnterprisePoco)
                .Add(Restrictions.Eq(Projections.Property(() => androidEnrollmentTokenEnterprisePoco.Enabled), true))
                .Add(Restrictions.Eq(Projections.Property(() => androidEnrollmentTokenEnterprisePoco.Status), EnterpriseStatus.Ready))
                .CreateCriteria(() => androidEnrollmentTokenPoco.AndroidPolicy, () => androidEnrollmentTokenPolicyPoco)
                .Add(Restrictions.Eq(Projections.Property(() => androidEnrollmentTokenPolicyPoco.Id), androidPolicyPoco.Id))
                .Add(Restrictions.Eq(Projections.Property(() => androidEnrollmentTokenPoco.Name), enrollmentTokenName));

            // NOTE: strings are NVARCHAR(max) so we define NHibernateUtil.StringClob as the NHibernate type.
            IProjection qrCodeProjection = Projections.SqlProjection(
                "(SELECT QrCode FROM OPENJSON({alias}.RawEnrollmentToken) WITH(QrCode NVARCHAR(max) '$.qrCode')) as _etQrCode",
                new string[] { "_etQrCode" },
                new NHibernate.Type.IType[] { NHibernateUtil.StringClob });
            // NHibernate replaces {alias} with the root table alias, and OPENJSON reads the
            // token's RawEnrollmentToken column. The '$.value' key feeds Code, and a missing key
            // yields NULL.
            IProjection codeProjection = Projections.SqlProjection(
                "(SELECT Code FROM OPENJSON({alias}.RawEnrollmentToken) WITH(Code NVARCHAR(max) '$.value')) as _etCode",
                new string[] { "_etCode" },
                new NHibernate.Type.IType[] { NHibernateUtil.StringClob });

            // Each WithAlias name must match a settable property of the model for AliasToBean to
            // fill it.
            return criteria
                .SetProjection(
                    Projections.ProjectionList()
                        .Add(Projections.Property(() => androidEnrollmentTokenPoco.Id).WithAlias(() => androidEnrollmentTokenModel.Id))
                        .Add(Projections.Property(() => androidEnrollmentTokenEnterprisePoco.DisplayName).WithAlias(() => androidEnrollmentTokenModel.EnterpriseName))
                        .Add(Projections.Property(() => androidEnrollmentTokenPolicyPoco.Id).WithAlias(() => androidEnrollmentTokenModel.PolicyId))
                        .Add(Projections.Property(() => androidEnrollmentTokenPolicyPoco.DisplayName).WithAlias(() => androidEnrollmentTokenModel.PolicyName))
                        .Add(Projections.Property(() => androidEnrollmentTokenPoco.CreationDate).WithAlias(() => androidEnrollmentTokenModel.CreationDate))
                        .Add(Projections.Property(() => androidEnrollmentTokenPoco.Description).WithAlias(() => androidEnrollmentTokenModel.Description))
                        .Add(Projections.Property(() => androidEnrollmentTokenPoco.ExpirationDate).WithAlias(() => androidEnrollmentTokenModel.ExpirationDate))
                        .Add(Projections.Property(() => androidEnrollmentTokenPoco.AllowPersonalUsage).WithAlias(() => androidEnrollmentTokenModel.AllowPersonalUsage))
                        .Add(Projections.Property(() => androidEnrollmentTokenPoco.OneTimeOnly).WithAlias(() => androidEnrollmentTokenModel.OneTimeOnly))
                        .Add(qrCodeProjection.WithAlias(() => androidEnrollmentTokenModel.QrCode))
                        .Add(codeProjection.WithAlias(() => androidEnrollmentTokenModel.Code))
                ).SetResultTransformer(Transformers.AliasToBean<AndroidEnrollmentTokenModel>())
                .UniqueResult<AndroidEnrollmentTokenModel>();
        }

        /// <summary>
        /// A null enterprise lists tokens of every enabled, ready enterprise; gridQuery must not be
        /// null since it is dereferenced. Returns one page of models plus the total match count.
        /// </summary>
        public PagedModel<AndroidEnrollmentTokenModel> GetAllForUi(AndroidEnterprisePoco androidEnterprisePoco, GridQuery gridQuery, string defaultPolicyName)
        {
            AndroidEnrollmentTokenModel androidEnrollmentTokenModel = null;
            AndroidEnrollmentTokenPoco androidEnrollmentTokenPoco = null;
            AndroidEnterprisePoco androidEnrollmentTokenEnterprisePoco = null;
            AndroidPolicyPoco androidPolicyPoco = null;

            // A detached criteria, not yet bound to a session, so it can be cloned twice and bound
            // later through GetExecutableCriteria.
            var criteria = QueryUtils
                .CreateQuery(() => androidEnrollmentTokenPoco)
                .CreateCriteria(() => androidEnrollmentTokenPoco.AndroidEnterprise, () => androidEnrollmentTokenEnterprisePoco)
                .Add(Restrictions.Eq(Projections.Property(() => androidEnrollmentTokenEnterprisePoco.Enabled), true))
                .Add(Restrictions.Eq(Projections.Property(() => androidEnrollmentTokenEnterprisePoco.Status), EnterpriseStatus.Ready))
                .CreateCriteria(() => androidEnrollmentTokenPoco.AndroidPolicy, () => androidPolicyPoco);

            if (null != androidEnterprisePoco)
            {
                criteria.Add(Restrictions.Eq(Projections.Property(() => androidEnrollmentTokenEnterprisePoco.Id), androidEnterprisePoco.Id));
            }

            if (!String.IsNullOrWhiteSpace(gridQuery.Search))
            {
                // Search terms split on spaces and every term is ANDed onto the query. For
                // example, "id=12 sales" keeps tokens whose policy Id is 12 and whose description,
                // policy display name or enterprise display name contains "sales",
                // case-insensitively.
                foreach (var part in gridQuery.Search.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // An id=N term filters on the policy's Id. Digits that overflow int fail
                    // TryParse and fall through to the text search below.
                    var matchId = Utils.MatchRegex(part, "^id=(?<id>[0-9]+)$");
                    if (null != matchId && matchId.Success && int.TryParse(matchId.Groups["id"].Value, out int id))
                    {
                        criteria.Add(Restrictions.Eq(Projections.Property(() => androidPolicyPoco.Id), id));
                    }
                    else
                    {
                        var junction = Restrictions.Disjunction()
                            .Add(Restrictions.InsensitiveLike(Projections.Property(() => androidEnrollmentTokenPoco.Description), part, MatchMode.Anywhere))
                            .Add(Restrictions.InsensitiveLike(Projections.Property(() => androidPolicyPoco.DisplayName), part, MatchMode.Anywhere))
                            .Add(Restrictions.InsensitiveLike(Projections.Property(() => androidEnrollmentTokenEnterprisePoco.DisplayName), part, MatchMode.Anywhere));

                        // When Utils.IsMatchingRegex reports a case-insensitive match between
                        // defaultPolicyName and the term, policies whose Name ends with "/default"
                        // also satisfy this term.
                        if (Utils.IsMatchingRegex(defaultPolicyName, part, RegexOptions.IgnoreCase))
                        {
                            junction = junction.Add(Restrictions.InsensitiveLike(Projections.Property(() => androidPolicyPoco.Name), "/default", MatchMode.End));
                        }

                        criteria.Add(junction);
                    }
                }
            }

            // NOTE: strings are NVARCHAR(max) so we define NHibernate.NHibernateUtil.StringClob as the NHibernate type.
            IProjection qrCodeProjection = Projections.SqlProjection(
                "(SELECT QrCode FROM OPENJSON({alias}.RawEnrollmentToken) WITH(QrCode NVARCHAR(max) '$.qrCode')) as _etQrCode",
                new string[] { "_etQrCode" },
                new NHibernate.Type.IType[] { NHibernateUtil.StringClob });
            IProjection codeProjection = Projections.SqlProjection(
                "(SELECT Code FROM OPENJSON({alias}.RawEnrollmentToken) WITH(Code NVARCHAR(max) '$.value')) as _etCode",
                new string[] { "_etCode" },
                new NHibernate.Type.IType[] { NHibernateUtil.StringClob });

            // Cloning keeps the projection, ordering and paging off the shared criteria, so the
            // count query below starts from the bare filters.
            var enrollmentTokensCriteria = CriteriaTransformer.Clone(criteria)
                .SetProjection(
                    Projections.ProjectionList()
                        .Add(Projections.Property(() => androidEnrollmentTokenPoco.Id).WithAlias(() => androidEnrollmentTokenModel.Id))
                        .Add(Projections.Property(() => androidEnrollmentTokenEnterprisePoco.DisplayName).WithAlias(() => androidEnrollmentTokenModel.EnterpriseName))
                        .Add(Projections.Property(() => androidPolicyPoco.DisplayName).WithAlias(() => androidEnrollmentTokenModel.PolicyName))
                        .Add(Projections.Property(() => androidPolicyPoco.Id).WithAlias(() => androidEnrollmentTokenModel.PolicyId))
                        .Add(Projections.Property(() => androidEnrollmentTokenPoco.CreationDate).WithAlias(() => androidEnrollmentTokenModel.CreationDate))
                        .Add(Projections.Property(() => androidEnrollmentTokenPoco.Description).WithAlias(() => androidEnrollmentTokenModel.Description))
                        .Add(Projections.Property(() => androidEnrollmentTokenPoco.ExpirationDate).WithAlias(() => androidEnrollmentTokenModel.ExpirationDate))
                        .Add(Projections.Property(() => androidEnrollmentTokenPoco.AllowPersonalUsage).WithAlias(() => androidEnrollmentTokenModel.AllowPersonalUsage))
                        .Add(Projections.Property(() => androidEnrollmentTokenPoco.OneTimeOnly).WithAlias(() => androidEnrollmentTokenModel.OneTimeOnly))
                        .Add(qrCodeProjection.WithAlias(() => androidEnrollmentTokenModel.QrCode))
                        .Add(codeProjection.WithAlias(() => androidEnrollmentTokenModel.Code))
                );

            IProjection sortProjection;
            // Id is added as a secondary order so rows with equal sort keys keep a stable order
            // across pages.
            IProjection otherSortProjection = Projections.Id();
            switch (gridQuery.SortName)
            {
                case "creationDate":
                    sortProjection = Projections.Property(() => androidEnrollmentTokenPoco.CreationDate);
                    break;
                case "description":
                    sortProjection = Projections.Property(() => androidEnrollmentTokenPoco.Description);
                    break;
                case "enterpriseName":
                    sortProjection = Projections.Property(() => androidEnrollmentTokenEnterprisePoco.DisplayName);
                    break;
                case "policyName":
                    sortProjection = Projections.Property(() => androidPolicyPoco.DisplayName);
                    break;
                case "expirationDate":
                    sortProjection = Projections.Property(() => androidEnrollmentTokenPoco.ExpirationDate);
                    break;
                case "allowPersonalUsage":
                    sortProjection = Projections.Property(() => androidEnrollmentTokenPoco.AllowPersonalUsage);
                    break;
                case "oneTimeOnly":
                    sortProjection = Projections.Property(() => androidEnrollmentTokenPoco.OneTimeOnly);
                    break;
                // An unknown or null SortName sorts by Id alone, so the second Id order would be
                // redundant and is dropped.
                default:
                    sortProjection = Projections.Id();
                    otherSortProjection = null;
                    break;
            }
            // Any SortOrder other than exactly "desc", including null or "DESC", sorts ascending;
            // the Id tie-break follows the same direction.
            enrollmentTokensCriteria.AddOrder(gridQuery.SortOrder != "desc" ? Order.Asc(sortProjection) : Order.Desc(sortProjection));
            if (null != otherSortProjection)
            {
                enrollmentTokensCriteria.AddOrder(gridQuery.SortOrder != "desc" ? Order.Asc(otherSortProjection) : Order.Desc(otherSortProjection));
            }

            // Future defers execution. Skip and Take select the page, so Skip 20 and Take 10
            // return the 21st to 30th ordered rows.
            var futureEnrollmentTokens = enrollmentTokensCriteria
                .SetResultTransformer(Transformers.AliasToBean<AndroidEnrollmentTokenModel>())
                .SetFirstResult(gridQuery.Skip)
                .SetMaxResults(gridQuery.Take)
                .GetExecutableCriteria(this.session)
                .Future<AndroidEnrollmentTokenModel>();
            // Reading Value runs all pending futures of the session together, which also loads the
            // page query above. The count ignores paging and ordering.
            int totalEnrollmentTokenCount = CriteriaTransformer.Clone(criteria)
                .SetProjection(Projections.Count(Projections.Id()))
                .GetExecutableCriteria(this.session)
                .FutureValue<int>()
                .Value;

            return new PagedModel<AndroidEnrollmentTokenModel>(futureEnrollmentTokens, totalEnrollmentTokenCount);
        }

        /// <summary>
        /// Tokens whose ExpirationDate is strictly before DateTime.UtcNow, across all enterprises.
        /// A NULL ExpirationDate fails the SQL comparison and is not returned.
        /// </summary>
        public IList<AndroidEnrollmentTokenPoco> GetExpired()
        {
            AndroidEnrollmentTokenPoco androidEnrollmentTokenPoco = null;

            return QueryUtils.CreateCriteria(this.session, () => androidEnrollmentTokenPoco)
                .Add(Restrictions.Lt(Projections.Property(() => androidEnrollmentTokenPoco.ExpirationDate), DateTime.UtcNow))
                .List<AndroidEnrollmentTokenPoco>();
        }
    }
}
