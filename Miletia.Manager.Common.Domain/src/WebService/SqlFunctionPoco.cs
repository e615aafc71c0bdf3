using System.Runtime.Serialization;

namespace Miletia.Manager.Common.Domain.WebService
{
    [DataContract(Name = "sqlFunction")]
    public class SqlFunctionPoco : ProjectionPoco
    {
        #region Properties

        /// <summary>
        /// Nom de la fonction
        /// </summary>
        public virtual string FunctionName { get; set; }

        /// <summary>
        /// Type de retour de la fonction.
        /// </summary>
        public virtual string ReturnType { get; set; }

        /// <summary>
        /// Code de la fonction
        /// </summary>
        public virtual string SqlCode { get; set; }

        /// <summary>
        /// Arguments de la fonction
        /// </summary>
        public virtual string Projections { get; set; }

        /// <summary>
        /// Type de la fonction
        /// </summary>
        public virtual SqlFunctionType Type { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Field and FunctionName both take functionName, so the base projection field always
        /// matches the function name.
        /// </summary>
        public SqlFunctionPoco(string functionName, string returnType, string sqlCode, string projections = "", SqlFunctionType type = SqlFunctionType.Function)
        {
            // Setting the inherited Field keeps code that reads any ProjectionPoco by Field
            // working for functions.
            Field = functionName;
            FunctionName = functionName;
            ReturnType = returnType;
            SqlCode = sqlCode;
            Projections = projections;
            Type = type;
        }

        /// <summary>
        /// Parameterless constructor for serializers; it leaves every property null and Type at the
        /// enum default.
        /// </summary>
        public SqlFunctionPoco()
        {
        }

        #endregion
    }
}
