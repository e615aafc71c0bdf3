/*
 * Looks up licence records through the NHibernate session. It sorts them by key format: a key that
 * decodes as Base64 counts as hashed, and any other key counts as legacy. The bulk methods load
 * every licence and filter the list in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miletia.Manager.Common.Domain.WebManager;
using NHibernate.Criterion;
using Miletia.Dao.Utils;

namespace Miletia.Dao.Repository.WebManager
{
  public class DaoLicense : DaoBase<LicensePoco, string>
  {
    public DaoLicense(DaoTransaction transaction) : base(transaction)
    { }

    /// <summary>
    /// Returns null when no licence has this exact key.
    /// </summary>
    public LicensePoco GetFromKey(string licenseKey)
    {
      var license = session.QueryOver<LicensePoco>().Where(x => x.Key == licenseKey).SingleOrDefault();
      return license;
    }

    /// <summary>
    /// Only the exception matters here; the decoded bytes are thrown away. Any exception, including
    /// the one thrown for a null key, puts the licence in the legacy group.
    /// </summary>
    private bool IsBase64String(string base64String)
    {
      bool result = false;
      try
      {
        Convert.FromBase64String(base64String);
        result = true;
      }
      catch { }
      return result;
    }

    /// <summary>
    /// The whole table is read before the Base64 test, because that test runs in C# and cannot
    /// become part of the SQL query.
    /// </summary>
    public IList<Miletia.Manager.Common.Domain.WebManager.LicensePoco> GetLegacyLicensesToDelete()
    {
      return this.session.QueryOver<Miletia.Manager.Common.Domain.WebManager.LicensePoco>().List().Where(x => !this.IsBase64String(x.Key)).OrderBy(x => x.CreateDate).Where(x=>x.Key=="4250820711").ToList();
    }

    public void GetLicenses(out LicensePoco[] hashedLicenses)
    {
      var licenses = this.session.QueryOver<Miletia.Manager.Common.Domain.WebManager.LicensePoco>().List();
      hashedLicenses = licenses.Where(x => IsBase64String(x.Key)).ToArray();
    }

    /// <summary>
    /// Both arrays come from one query, so each licence falls into exactly one of them.
    /// </summary>
    public void GetLicenses(out LicensePoco[] legacyLicenses, out LicensePoco[] hashedLicenses)
    {
      var licenses = this.session.QueryOver<Miletia.Manager.Common.Domain.WebManager.LicensePoco>().List();
      legacyLicenses = licenses.Where(x => !IsBase64String(x.Key)).ToArray();
      hashedLicenses = licenses.Where(x => IsBase64String(x.Key)).ToArray();

    }
  }
}
