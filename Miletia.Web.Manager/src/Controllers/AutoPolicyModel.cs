namespace Miletia.Web.Manager.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Web.Mvc;

    /// <summary>
    /// AutoPolicy model.
    /// </summary>
    public class AutoPolicyModel
    {
        /// <summary>
        /// Initializes a new instance of the AutoPolicyModel class.
        /// </summary>
        public AutoPolicyModel()
        {
            // Every option list starts empty rather than null, so a view can enumerate them before
            // the controller fills them; groupsTrigger is the one list not initialized here and
            // stays null until assigned.
            this.action = new List<SelectListItem>();
            this.trigger = new List<SelectListItem>();
            this.groups = new List<SelectListItem>();
            this.rules = new List<SelectListItem>();
            this.template = new List<SelectListItem>();
            this.enableList = new List<SelectListItem>();
            this.inventoryValues = new List<SelectListItem>();
            // Zero is the default for an int anyway; setting it here makes the "no group chosen"
            // starting value explicit.
            this.groupId = 0;
            // Conditions follows the same rule as the other lists: empty, never null, on a freshly
            // built model.
            this.conditions = new List<SelectListItem>();
        }

        /// <summary>
        /// Gets or sets date.
        /// </summary>
        public DateTime date { get; set; }

        /// <summary>
        /// Gets or sets enableList.
        /// </summary>
        public List<SelectListItem> enableList { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether enabled.
        /// </summary>
        public bool enabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether withSubGroup.
        /// </summary>
        public bool withSubGroup { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether forceRunAction.
        /// </summary>
        public bool forceRunAction { get; set; }

        /// <summary>
        /// Gets or sets trigger.
        /// </summary>
        public List<SelectListItem> trigger { get; set; }

        /// <summary>
        /// Gets or sets triggerId.
        /// </summary>
        public int triggerId { get; set; }

        /// <summary>
        /// Gets or sets action.
        /// </summary>
        public List<SelectListItem> action { get; set; }

        /// <summary>
        /// Gets or sets actionId.
        /// </summary>
        public int actionId { get; set; }

        /// <summary>
        /// Gets or sets groups.
        /// </summary>
        public List<SelectListItem> groups { get; set; }

        /// <summary>
        /// Gets or sets inventoryValues.
        /// </summary>
        public List<SelectListItem> inventoryValues { get; set; }

        /// <summary>
        /// Gets or sets inventoryValuesText.
        /// </summary>
        public string inventoryValuesText { get; set; }

        /// <summary>
        /// Gets or sets inventoryValuesEqual.
        /// </summary>
        [Required]
        public string inventoryValuesEqual { get; set; }

        /// <summary>
        /// Gets or sets groupsId.
        /// </summary>
        public int groupsId { get; set; }

        /// <summary>
        /// Gets or sets groupsTrigger.
        /// </summary>
        public List<SelectListItem> groupsTrigger { get; set; }

        /// <summary>
        /// Gets or sets groupsTriggerId.
        /// </summary>
        public int groupsTriggerId { get; set; }

        /// <summary>
        /// Gets or sets rules.
        /// </summary>
        public List<SelectListItem> rules { get; set; }

        /// <summary>
        /// Gets or sets rulesId.
        /// </summary>
        public int rulesId { get; set; }

        /// <summary>
        /// Gets or sets template.
        /// </summary>
        public List<SelectListItem> template { get; set; }

        /// <summary>
        /// Gets or sets templateId.
        /// </summary>
        public int templateId { get; set; }

        /// <summary>
        /// Gets or sets policyId.
        /// </summary>
        public int policyId { get; set; }

        /// <summary>
        /// Gets or sets groupsGranted.
        /// </summary>
        public string groupsGranted { get; set; }

        /// <summary>
        /// Gets or sets groupId.
        /// </summary>
        public int groupId { get; set; }

        /// <summary>
        /// Gets or sets conditions.
        /// </summary>
        public List<SelectListItem> conditions { get; set; }

        /// <summary>
        /// Gets or sets conditionId.
        /// </summary>
        public int conditionId { get; set; }
    }
}
