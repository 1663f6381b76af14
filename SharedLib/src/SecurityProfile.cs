/*
 * Serializable, data-contract profile holding a name, a DisabledDrives integer and lists of
 * restrictions and policies.
 */
using SharedLib.Management;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SharedLib
{
    [Serializable]
    [DataContract]
    public class SecurityProfile : SharedLib.ItemObject, SharedLib.Management.ISecurityProfile
    {
        private List<IRestriction> restrictions;


        [DataMember]
        public string Name { get; set; }



        [DataMember]
        public int DisabledDrives { get; set; }





        [DataMember]
        public List<IRestriction> Restrictions 
        { 
            get
            {
                // The list is created on first read, so this getter never returns null, even after
                // the setter is given null or deserialization leaves the field unset; Policies
                // below works the same way.
                if(restrictions == null)
                {
                    restrictions = new List<IRestriction>();
                }
                return restrictions;
            }
            set
            {
                restrictions = value;
            }

        }

        private List<ISecurityPolicy> policies;


        [DataMember]
        public List<ISecurityPolicy> Policies
        {
            get
            {
                if (policies == null)
                {
                    policies = new List<ISecurityPolicy>();
                }
                return policies;
            }
            set
            {
                policies = value;
            }
        }


    }
}
