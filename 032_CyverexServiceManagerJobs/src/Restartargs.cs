/*
 * A graph object that stores the last start time and the last native job id through GraphObject's
 * member storage, with no logic of its own.
 */
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.Jobs
{
    public class Restartargs : GraphObject
    {
        
        public DateTime LastStartTime
            {
                get => GetMember<DateTime>();
                set
                {
                    SetMember(value);
                }
            }
        public string LastNativeJobId
            {
                get => GetMember<string>();
                set
                {
                    SetMember(value);
                }
            }
        }
    }
