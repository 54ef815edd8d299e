/*
 * Decides whether a loaded old segment can be migrated, reading the entity passed at construction
 * through protected fields. IsValid passes only when both the segment name and the segment query
 * are non-empty. A separate protected check counts the distinct names captured inside PROFILE(...)
 * groups of a query and passes when there are at most two.
 */
using Microsoft.Xrm.Sdk;
using segmentMigrationplugin.Models;
using System.Linq;
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace segmentMigrationplugin.Logic
{
    public class OBMMigrationValidator
    {
        protected IOrganizationService _organizationService;
        protected ITracingService _tracingService;
        protected OBMEntity _obmEntity;

        public OBMMigrationValidator(ITracingService tracingService, IOrganizationService organizationService, OBMEntity obmEntity)
        {
            _organizationService = organizationService;
            _tracingService = tracingService;
            _obmEntity = obmEntity;
        }

        public bool IsValid()
        {
            // The && short-circuits, so the query is checked only when a name is present.
            if (HasSegmentName() && HasSegmentQuery())
            {
                return true;
            }
            return false;
        }

        private bool HasSegmentName()
        {
            if (string.IsNullOrEmpty(_obmEntity.SegmentName))
                return false;

            return true;
        }

        private bool HasSegmentQuery()
        {
            if (string.IsNullOrEmpty(_obmEntity.SegmentQuery))
            {
                return false;
            }
            return true;
        }

        protected bool SegmentDoesNotHaveTooManyEntities()
        {
            // Applies the query check to the segment query of the entity held by this validator.
            return SegmentDoesNotHaveTooManyEntities(_obmEntity.SegmentQuery);
        }

        protected bool SegmentDoesNotHaveTooManyEntities(string query)
        {
            // Group 1 captures everything after "PROFILE(" up to the first ")"; for
            // "PROFILE(contact) and PROFILE(account) or PROFILE(contact)" it yields contact,
            // account, contact, which is two distinct names, so the check passes.
            string matchString = @"PROFILE\(([^)]+)\)";
            // Regex.Matches throws ArgumentNullException when the query is null.
            MatchCollection profileMatches = Regex.Matches(query, matchString);
            List<string> entityNames = new List<string>();
            foreach (Match match in profileMatches)
            {
                entityNames.Add(match.Groups[1].Value);
            }
            if (entityNames.Distinct().Count() <= 2)
                return true;
            return false;
        }
    }
}
