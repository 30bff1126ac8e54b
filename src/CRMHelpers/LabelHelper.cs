/*
 * Translates between option values and their display labels for CRM attributes, in the caller's
 * language or in 1033. Each lookup sends a RetrieveAttributeRequest through the service given to
 * the constructor. It then either maps an integer option value to a label, or maps a label back to
 * its value by trying the user's localized label before the 1033 one. The service and language
 * code set at construction are shared by every method. Current-language lookups add fallback
 * labels into the metadata collections they read.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Client;

namespace CRMHelpers
{
    /// <summary>
    /// Multilanguae helper
    /// - Get label from logicalnameandfield
    /// - Get value of option or status in default language
    /// </summary>
    public class LabelHelper
    {
        #region Class members
        /// <summary>
        /// Service used for every metadata request. Only the two-argument constructor sets it.
        /// </summary>
        IOrganizationService CrmContext;
        /// <summary>
        /// Language code that current-language lookups match against. CurrentLanguageCode exposes
        /// it read-only.
        /// </summary>
        int _languageCode;
        /// <summary>
        /// Fallback language for current-language lookups. It is also the only language read by the
        /// "default language" methods and the second label tried when mapping a label back to a
        /// value.
        /// </summary>
        int _defaultLanguage = 1033;

        /// <summary>
        /// The parameterless constructor always throws, so instances must come from the
        /// two-argument constructor. That constructor sets the service every lookup needs.
        /// </summary>
        public LabelHelper()
        {
            throw new Exception("Not Implemented");
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="Language">User or entity language code</param>
        public LabelHelper(int Language, IOrganizationService  service)
        {
            CrmContext = service;
            _languageCode = Language;
        }

        public int CurrentLanguageCode
        {
            get
            {
                return _languageCode;
            }
        }
        #endregion

        //implementation

        public string GetLabelOfField(string entityName, string fieldName)
        {
            // Fetches the attribute's metadata and returns its display name in the current
            // language. LabelToString falls back to the 1033 text when that language is missing.
            return LabelToString((CrmContext.Execute(new RetrieveAttributeRequest()
            {
                EntityLogicalName = entityName,
                LogicalName = fieldName
            }) as RetrieveAttributeResponse).AttributeMetadata.DisplayName);
        }

        /// <summary>
        /// Fetches a picklist attribute and returns the 1033 label of the option with this value.
        /// The cast throws if the attribute is not a picklist. The result is the same as
        /// GetStringValueofOptionorPicklistInDefaultLanguage.
        /// </summary>
        public string GetValueofOptionorPicklistInDefaultlanguage(string entityLogicalname, string fieldName,
            int value)
        {
            RetrieveAttributeResponse attributeResponse = (RetrieveAttributeResponse)CrmContext.Execute(new RetrieveAttributeRequest
            {
                EntityLogicalName = entityLogicalname,
                LogicalName = fieldName
            });
            PicklistAttributeMetadata picklistMetadata = (PicklistAttributeMetadata)attributeResponse.AttributeMetadata;
            return GetValueofOptionInDefaultlanguage(picklistMetadata.OptionSet.Options, value);
        }

        protected string LabelToString(Label l)
        {
            // LabelTranslate ensures the collection holds an entry for the current language, so
            // FirstOrDefault finds one here. Its Label is null when neither language had text.
            return LabelTranslate(l.LocalizedLabels).FirstOrDefault(c => c.LanguageCode == CurrentLanguageCode).Label;
        }
        protected LocalizedLabelCollection LabelTranslate(LocalizedLabelCollection listelabel)
        {
            LocalizedLabel retlabel;
            // Example: with current code 1036 and only a 1033 label "Account", an entry (1036,
            // "Account") is added and the same collection is returned.
            if (listelabel.Count(l => l.LanguageCode == CurrentLanguageCode) == 0)
            {
                // When the current language has no label, the English (1033) label is copied in
                // under the current language code, so the next lookup finds it directly. This
                // changes the collection passed in, which is the one held by the metadata. If
                // there is no 1033 label either, the label copied in is null.
                retlabel = new LocalizedLabel(listelabel.FirstOrDefault(l => l.LanguageCode == _defaultLanguage)?.Label, CurrentLanguageCode);
                listelabel.Add(retlabel);
            }
            return listelabel;
        }

        protected string GetValueofOptionInDefaultlanguage(OptionMetadataCollection ol, int value)
        {
            string ret = "";
            foreach (OptionMetadata om in ol)
            {

                // Every option is checked, so if values repeat, the last match's 1033 label is
                // kept. An empty string means no option had this value. A match with no 1033 label
                // gives null.
                if (om.Value == value)
                {
                    ret = om.Label.LocalizedLabels.FirstOrDefault(l => l.LanguageCode == _defaultLanguage)?.Label;
                }
            }
            return ret;
        }

        /// <summary>
        /// Maps a label back to a two-option value. The true option is tried before the false one.
        /// For each option the user's localized label is compared before its 1033 label, and the
        /// first match stops the loop. The comparison is string.Equals, so it is ordinal and
        /// case-sensitive. Returns -1 when neither option matches. A null _value throws on Equals.
        /// </summary>
        public int GetValueofBooleanLabelinUserorDefaultLanguage(BooleanAttributeMetadata boolOption, string _value)
        {
            int val = -1;
            // Putting both options into one collection lets a single loop check them in a fixed
            // order, true first.
            OptionMetadataCollection optionList = new Microsoft.Xrm.Sdk.Metadata.OptionMetadataCollection();
            optionList.Add(boolOption.OptionSet.TrueOption);
            optionList.Add(boolOption.OptionSet.FalseOption);
            foreach (OptionMetadata om in optionList)
            {
                if (om.Label.UserLocalizedLabel != null && _value.Equals(om.Label.UserLocalizedLabel.Label))
                {
                    val = om.Value.Value;
                    break;
                }
                else if (_value.Equals(om.Label.LocalizedLabels.FirstOrDefault(l => l.LanguageCode == _defaultLanguage)?.Label))
                {
                    val = om.Value.Value;
                    break;
                }
            }
            return val;
        }

        /// <summary>
        /// Uses the same matching as the Boolean method over a caller-supplied collection. The
        /// first match in collection order wins, and 0 is returned when no label matches.
        /// </summary>
        public int GetValueofPicklistLabelinUserorDefaultLanguage(OptionMetadataCollection pickListOption, string _value)
        {
            int val = 0;
            foreach (OptionMetadata om in pickListOption)
            {
                if (om.Label.UserLocalizedLabel != null && _value.Equals(om.Label.UserLocalizedLabel.Label))
                {
                    val = om.Value.Value;
                    break;
                }
                else if (_value.Equals(om.Label.LocalizedLabels.FirstOrDefault(l => l.LanguageCode == _defaultLanguage)?.Label))
                {
                    val = om.Value.Value;
                    break;
                }
            }
            return val;
        }

        /// <summary>
        /// Fetches the picklist metadata itself, and the cast throws for other attribute types.
        /// Unlike the overload above, the loop has no break, so the last matching option wins and 0
        /// means no match. Example: if option 1 has user label "Open" and option 2 has 1033 label
        /// "Open", 2 is returned.
        /// </summary>
        public int GetValueofPicklistLabelinUserorDefaultLanguage(string _entityLogicalName, string _columnname, string _value)
        {
            int val = 0;
            RetrieveAttributeResponse attributeResponse = (RetrieveAttributeResponse)CrmContext.Execute(
                new RetrieveAttributeRequest
                {
                    EntityLogicalName = _entityLogicalName,
                    LogicalName = _columnname
                });
            PicklistAttributeMetadata picklistMetadata = (PicklistAttributeMetadata)attributeResponse.AttributeMetadata;
            foreach (OptionMetadata om in picklistMetadata.OptionSet.Options)
            {
                if (om.Label.UserLocalizedLabel != null && _value.Equals(om.Label.UserLocalizedLabel.Label))
                {
                    val = om.Value.Value;
                }
                else if (_value.Equals(om.Label.LocalizedLabels.FirstOrDefault(l => l.LanguageCode == _defaultLanguage)?.Label))
                {
                    val = om.Value.Value;
                }
            }
            return val;
        }

        /// <summary>
        /// Applies the same last-match rule to a status attribute, with 0 when no label matches.
        /// The cast throws if the attribute is not a status attribute.
        /// </summary>
        public int GetValueofStatusLabelinUserorDefaultLanguage(string _entityLogicalName, string _columnname, string _value)
        {
            int val = 0;
            RetrieveAttributeResponse attributeResponse = (RetrieveAttributeResponse)CrmContext.Execute(
                new RetrieveAttributeRequest
                {
                    EntityLogicalName = _entityLogicalName,
                    LogicalName = _columnname
                });
            StatusAttributeMetadata statusMetadata = (StatusAttributeMetadata)attributeResponse.AttributeMetadata;
            foreach (OptionMetadata om in statusMetadata.OptionSet.Options)
            {
                if (om.Label.UserLocalizedLabel != null && _value.Equals(om.Label.UserLocalizedLabel.Label))
                {
                    val = om.Value.Value;
                }
                else if (_value.Equals(om.Label.LocalizedLabels.FirstOrDefault(l => l.LanguageCode == _defaultLanguage)?.Label))
                {
                    val = om.Value.Value;
                }
            }
            return val;
        }

        public int GetValueofStateLabelinUserorDefaultLanguage(string _entityLogicalName, string _columnname, string _value)
        {
            int val = -1;
            RetrieveAttributeResponse attributeResponse = (RetrieveAttributeResponse)CrmContext.Execute(
                new RetrieveAttributeRequest
                {
                    EntityLogicalName = _entityLogicalName,
                    LogicalName = _columnname
                });
            StateAttributeMetadata stateMetadata = (StateAttributeMetadata)attributeResponse.AttributeMetadata;
            // The last matching state option wins. -1 means that no label matched: state values
            // start at 0, which is a real state.
            foreach (OptionMetadata om in stateMetadata.OptionSet.Options)
            {
                if (om.Label.UserLocalizedLabel != null && _value.Equals(om.Label.UserLocalizedLabel.Label))
                {
                    val = om.Value.Value;
                }
                else if (_value.Equals(om.Label.LocalizedLabels.FirstOrDefault(l => l.LanguageCode == _defaultLanguage)?.Label))
                {
                    val = om.Value.Value;
                }
            }
            return val;
        }

        /// <summary>
        /// Returns the label of this state value in the current language through GetValueofOption.
        /// When the current language has no label, the 1033 text is used. Returns "" when no state
        /// has this value.
        /// </summary>
        public string GetValueofState(string entityLogicalname, string fieldName, int value)
        {
            RetrieveAttributeResponse attributeResponse = (RetrieveAttributeResponse)CrmContext.Execute(new RetrieveAttributeRequest
            {
                EntityLogicalName = entityLogicalname,
                LogicalName = fieldName
            });
            StateAttributeMetadata stateMetadata = (StateAttributeMetadata)attributeResponse.AttributeMetadata;
            return GetValueofOption(stateMetadata.OptionSet.Options, value);
        }

        /// <summary>
        /// Returns only the 1033 label of this state value, with no current-language step and no
        /// change to the metadata.
        /// </summary>
        public string GetValueofStateInDefaultLanguage(string entityLogicalname, string fieldName, int value)
        {
            RetrieveAttributeResponse attributeResponse = (RetrieveAttributeResponse)CrmContext.Execute(new RetrieveAttributeRequest
            {
                EntityLogicalName = entityLogicalname,
                LogicalName = fieldName
            });
            StateAttributeMetadata stateMetadata = (StateAttributeMetadata)attributeResponse.AttributeMetadata;
            return GetValueofOptionInDefaultlanguage(stateMetadata.OptionSet.Options, value);
        }

        /// <summary>
        /// Returns the 1033 label of this status value. The cast throws if the attribute is not a
        /// status attribute.
        /// </summary>
        public string GetValueofStatusInDefaultLanguage(string entityLogicalname, string fieldName, int value)
        {
            RetrieveAttributeResponse attributeResponse = (RetrieveAttributeResponse)CrmContext.Execute(new RetrieveAttributeRequest
            {
                EntityLogicalName = entityLogicalname,
                LogicalName = fieldName
            });
            StatusAttributeMetadata statusMetadata = (StatusAttributeMetadata)attributeResponse.AttributeMetadata;
            return GetValueofOptionInDefaultlanguage(statusMetadata.OptionSet.Options, value);
        }

        /// <summary>
        /// Gives the same 1033 picklist label as GetValueofOptionorPicklistInDefaultlanguage, with
        /// "" when no option has the value.
        /// </summary>
        public string GetStringValueofOptionorPicklistInDefaultLanguage(string entityLogicalname, string fieldName,
            int value)
        {
            RetrieveAttributeResponse attributeResponse = (RetrieveAttributeResponse)CrmContext.Execute(new RetrieveAttributeRequest
            {
                EntityLogicalName = entityLogicalname,
                LogicalName = fieldName
            });
            PicklistAttributeMetadata picklistMetadata = (PicklistAttributeMetadata)attributeResponse.AttributeMetadata;
            return GetValueofOptionInDefaultlanguage(picklistMetadata.OptionSet.Options, value);
        }

        /// <summary>
        /// Returns the label, in the current language, of the option with this value. When that
        /// language has no entry, the 1033 text is returned and also added to the option's labels
        /// under the current code, so the fetched metadata gains an entry. Every option is checked,
        /// so the last match wins. Returns "" when none matches.
        /// </summary>
        protected string GetValueofOption(OptionMetadataCollection ol, int value)
        {
            string ret = "";
            LocalizedLabel Labeltmp;
            foreach (OptionMetadata om in ol)
            {

                if (om.Value == value)
                {
                    // Example: with current code 1031 and an option whose only label is 1033
                    // "Active", "Active" is returned and (1031, "Active") is added. A later call
                    // on the same collection takes the else branch.
                    if (om.Label.LocalizedLabels.Count(l => l.LanguageCode == CurrentLanguageCode) == 0)
                    {
                        Labeltmp = new LocalizedLabel(om.Label.LocalizedLabels.FirstOrDefault(l => l.LanguageCode == _defaultLanguage)?.Label, CurrentLanguageCode);
                        ret = Labeltmp.Label;
                        om.Label.LocalizedLabels.Add(Labeltmp);
                    }
                    else
                    {
                        // This branch runs only when a current-language entry exists, so
                        // FirstOrDefault never returns null here.
                        ret = om.Label.LocalizedLabels.FirstOrDefault(l => l.LanguageCode == CurrentLanguageCode).Label;
                    }

                }
            }
            return ret;
        }


    }
}
