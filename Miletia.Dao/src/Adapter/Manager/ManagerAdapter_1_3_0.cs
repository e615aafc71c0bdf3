using System;
using Miletia.Common;
using Miletia.Common.Agent;
using Miletia.Common.Models.Common;
using Miletia.Common.Models.GeneralConfiguration;
using Miletia.Manager.Common.Domain.Config;
using AgentPoco = Miletia.Manager.Common.Domain.Config.AgentPoco;

namespace Miletia.Dao.Adapter.Manager
{
  /// <summary>
  ///   Adapteur pour version 1.3.0 du manager.
  /// </summary>
  /// <remarks>
  ///   Utilisé quand la version du manager est 1.3.0.
  ///   ou manager &lt;> et idx &lt; 1.3.0
  /// </remarks>
  public class ManagerAdapter_1_3_0 : ManagerAdapter_1_0_0
  {
    #region Constructors
    /// <param name="transaction">
    ///   Objet gérant la transaction SQL courante.
    /// </param>
    public ManagerAdapter_1_3_0(DaoTransaction transaction) : base(transaction)
    {
      // This is the lowest manager version this adapter handles.
      MinVersion = new Version(1, 3, 0);
      // The parser is bound to this adapter instance, so it uses the overridden load methods.
      Parser = new WrapParserV1(this);
    }

    /// <summary>
    /// Passes a null transaction to the main constructor.
    /// </summary>
    public ManagerAdapter_1_3_0()
      : this(null)
    {
    }
    #endregion
    #region Method protected
    /// <summary>
    ///   Charge la configuration du poste dans un AgentPoco.
    /// </summary>
    /// <param name="agentPoco">
    ///   Configuration du poste à charger.
    /// </param>
    /// <param name="agentDto">
    ///   Configuration serialisée par Newtonsoft d'un poste.
    /// </param>
    protected override bool LoadEntity(AgentPoco agentPoco, AgentInfo agentDto)
    {
      bool result = false;
      result = base.LoadEntity(agentPoco, agentDto);
      if( (agentPoco != null) && (agentDto != null) )
      {
        agentPoco.WriteFiltersAvailable = agentDto.WriteFiltersAvailable;

        // The &= keeps a failure from the base load: the result is true only if both loads
        // succeed. The nested load still runs when the base load has already failed.
        result &= Load<IAgentConfigurationBase>(agentPoco, agentDto.Configuration);
      }
      else
      {
        // This discards the base result, so a null input always gives false, even if the base load
        // reported success.
        result = false;
        _logger.Error("agentPoco is null ? : {0}," +
                      "agentDto is null ? : {1}",
                      agentPoco == null,
                      agentDto == null);
      }
      return result;
    } // -- LoadEntity --

    /// <param name="agentPoco">
    ///   Configuration du poste à charger.
    /// </param>
    /// <param name="result">
    ///   Le model à charger.
    /// </param>
    protected virtual bool ExtractModel(AgentPoco agentPoco, ref VncProxyModel result)
    {
      bool isOk = true;

      if(agentPoco == null)
      {
        // When agentPoco is null, result is left as given, even if it is null.
        isOk = false;
      }
      else if(result == null)
      {
        // A fresh model is created only when none was supplied. An existing instance is kept and
        // returned through the ref.
        result = new VncProxyModel();
      }

      return isOk;
    }


    /// <summary>
    ///   Charge la configuration du section Client Control dans un AgentPoco.
    /// </summary>
    /// <param name="agentPoco">
    ///   Configuration du poste à charger.
    /// </param>
    /// <param name="vncProxyDto">
    ///  Objet des informations de configuration VNC 
    ///  serialise par Newtonsoft d'un poste
    /// </param>
    protected virtual bool LoadEntity(AgentPoco agentPoco, VncProxyModel vncProxyDto)
    {
      bool result = true;

      if( (agentPoco == null) || (vncProxyDto == null) )
      {
        _logger.Error("agentPoco is null ? : {0}," +
                      "vncProxyDto is null ? : {1}",
                      agentPoco == null,
                      vncProxyDto == null);
        // Both inputs are required. Either one being null gives false and logs which one was
        // missing.
        result = false;
      }
      return result;
    } // -- LoadEntity --

    /// <summary>
    ///   Charge la configuration du poste dans un AgentPoco.
    /// </summary>
    /// <param name="agentPoco">
    ///   Configuration du poste à charger.
    /// </param>
    /// <param name="certificate">
    ///   Configuration serialisée par Newtonsoft d'un poste.
    /// </param>
    protected virtual bool LoadEntity(AgentPoco agentPoco, ChangeCertificateModel certificate)
    {
      if(certificate == null)
      {
        // A null certificate is replaced by a default model, so the stored second serial number is
        // overwritten with that default's value instead of keeping its previous one.
        certificate = new ChangeCertificateModel();
      }

      bool result = true;
      if(agentPoco != null)
      {
        agentPoco.CertificateSecondSerialNumber = certificate.CertificateSerialNumber;
      }
      else
      {
        _logger.Error("agentPoco is null ? : {0}," +
                      "certificate is null ? : {1}",
                      agentPoco == null,
                      certificate == null);
        // This is the only failure case. A missing certificate never makes this method return
        // false.
        result = false;
      }
      return result;
    } // -- LoadEntity --
    #endregion
  } // -- Class ManagerAdapter_1_3_0 --
} // -- Namespace Miletia.Dao.Adapter.Manager --
