/*
 * Reads a certificate authority's settings through the CERTCLILib COM objects: the default CA
 * configuration string, the CA's type, and the names of the templates it offers. Each method
 * creates its own COM object, so nothing is shared between calls. The configuration string from
 * GetDefaultCAConfig is the value that GetCAType and GetAvailableTemplates expect as CAConfig.
 */
using CERTCLILib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EldeTo
{
    public class CAUtils
    {
        /// <summary>
        /// CrProp values are property IDs passed to GetCAProperty, and Proptype values choose the
        /// type it returns; both must match what the CA interface defines.
        /// </summary>
        const int CC_DEFAULTCONFIG = 0;
        const int CC_UIPICKCONFIG = 0x1;
        const int ProptypeLong = 1;
        const int ProptypeDate = 2;
        const int ProptypeBinary = 3;
        const int ProptypeString = 4;
        const int CrPropTemplates = 29;
        const int CrPropCatype = 10;


        /// <summary>
        /// ENUM_UNUSED2 fills value 2, so the standalone types take 3 and 4 and ENUM_UNKNOWN_CA
        /// takes 5.
        /// </summary>
        public enum ENUM_CATYPES
        {
            ENUM_ENTERPRISE_ROOTCA,
            ENUM_ENTERPRISE_SUBCA,
            ENUM_UNUSED2,
            ENUM_STANDALONE_ROOTCA,
            ENUM_STANDALONE_SUBCA,
            ENUM_UNKNOWN_CA
        }


        /// <summary>
        /// GetConfig with flag 0 asks for the default configuration without showing a selection
        /// dialog.
        /// </summary>
        public static string GetDefaultCAConfig()
        {
            CCertConfig CertConfig = new CCertConfig();
            return CertConfig.GetConfig(CC_DEFAULTCONFIG);
        }


        public static ENUM_CATYPES GetCAType(string CAConfig)
        {
            CCertRequest CertRequest = new CCertRequest();
           
            // The CA type is read as a long and cast to ENUM_CATYPES, so the enum order has to
            // match the numbering the CA reports.
            return (ENUM_CATYPES)CertRequest.GetCAProperty(
                CAConfig,
                CrPropCatype,
                0,
                ProptypeLong,
                0);
        }


        /// <summary>
        /// Returns null when the CA query throws, and otherwise a list that may be empty, so
        /// callers must treat those two outcomes differently.
        /// </summary>
        public static List<string> GetAvailableTemplates(string CAConfig)
        {
            List<string> availableTemplates = new List<string>();

            CCertRequest CertRequest = new CCertRequest();

            string templates = null;
            
            try
            {
                templates = CertRequest.GetCAProperty(
                    CAConfig,
                    CrPropTemplates,
                    0,
                    ProptypeString,
                    0)
                    .ToString();
            }
            catch (Exception)
            {                
                return null;
            }            

            // The property string is split on line feeds, and only even positions are kept; for
            // "A\nx\nB\ny\n" the parts are A, x, B, y and an empty string, so indices 0, 2 and 4
            // give A and B, and the trailing empty entry is dropped.
            string [] arrTemplateNames = Regex.Split(templates, "\n");

            for (int index = 0; index < arrTemplateNames.Count(); index+=2)
            {
                if (arrTemplateNames[index].Length > 0)
                {
                    availableTemplates.Add(arrTemplateNames[index]);
                }
            }

            return availableTemplates;
        }
    }
}
