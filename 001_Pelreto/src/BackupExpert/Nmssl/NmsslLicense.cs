/*
 * Holds one license record, or the combined result of several, for the backup product. There are
 * four ways to build one: from explicit values, as an invalid placeholder that keeps only a file
 * name, details and an id, by parsing a binary stream, or by merging a list of licenses against
 * the current time and assembly version. Save writes the fields in the exact order the stream
 * constructor reads them, so the two must change together. Every constructor ends with
 * DoAssertValid, which enforces field rules only on valid instances. Small query methods then test
 * the time window, version range, product group and level, and permission flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Pelreto.BackupExpert.Pages;
using Pelreto.Shared;
using Pelreto.Shared.Context;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.Streaming;

namespace Pelreto.BackupExpert.Nmssl {
    internal class NmsslLicense {
        /// <summary>
        /// The stream constructor accepts only file versions 256 to 257 inclusive. New licenses are
        /// always stamped with maxVersion, so they get the optional dependency block that version
        /// 257 adds.
        /// </summary>
        private const ushort minVersion = 256;
        private const ushort maxVersion = 257;
        internal const ulong LICENSE_ID_XOR_MASK = 9440368639204545003UL; //Don't modify.
        internal const int MaxLen_UserCompany = 1000;
        internal const int MaxLen_UserDivision = 1000;
        internal const int MaxLen_UserTeam = 1000;
        internal const int MaxLen_UserName = 1000;
        internal const int MaxLen_UserEmail = 1000;
        /// <summary>
        /// These four values form a fixed file header. Save writes them right after the file
        /// version, and the stream constructor rejects any stream whose next four ulongs differ
        /// from them in this order.
        /// </summary>
        private const ulong ulSignature1 = 9654338845794716965UL;
        private const ulong ulSignature2 = 11305493159840683367UL;
        private const ulong ulSignature3 = 445863948675598782UL;
        private const ulong ulSignature4 = 11945637638350217941UL;

        internal const ulong MinLicenseId = 0x400UL;

        internal readonly ushort FileVersion;
        internal readonly bool IsValid; //If false, things like "Validity" cannot be determined because information in the license file maybe corrupt.
        internal readonly bool HasStoreSubscription;
        internal readonly ulong IssuerId;
        internal readonly string ValidityDetails;
        internal readonly string FileName;

        internal readonly string UserCompany;
        internal readonly string UserDivision;
        internal readonly string UserTeam;
        internal readonly string UserName;
        internal readonly string UserEmail;
        internal readonly ulong UserCompanyId;
        internal readonly ulong UserDivisionId;
        internal readonly ulong UserTeamId;

        internal readonly ulong LicenseId;

        internal readonly ulong Signature1;
        internal readonly ulong Signature2;
        internal readonly ulong Signature3;
        internal readonly ulong Signature4;

        internal readonly Version VersionStart;
        internal readonly Version VersionEnd;
        internal readonly NmsslProductGroupId ProductGroup;
        internal readonly NmsslProductLevelId ProductLevel;
        internal readonly NmsslLicenseType LicenseType;
        internal readonly NmsslPermissionId Permissions;
        internal readonly DateTime UtcIssued;
        internal readonly DateTime UtcStart;
        internal readonly DateTime UtcStop;

        internal readonly int DeviceCount;
        internal readonly Int64 NetClients;
        internal readonly Version RequiresVer1;
        internal readonly Version RequiresVer2;
        internal readonly Version RequiresVer3;
        internal readonly Version RequiresVer4;

        /// <summary>
        /// This is empty for a single license. The merge constructor fills it only when more than
        /// one usable license went into the result, and DoAssertValid then requires LicenseId to be
        /// 0.
        /// </summary>
        internal readonly RoArr<NmsslLicense> Components;

        /// <summary>
        /// Builds a valid license from explicit values. ValidityDetails and FileName start empty,
        /// and DoAssertValid must pass on the supplied values, which means an IssuerId with nonzero
        /// high 32 bits, VersionStart &lt; VersionEnd, a nonzero LicenseId and so on.
        /// </summary>
        internal NmsslLicense(
            bool _hasStoreSubscription,
            ulong _issuerId,
            string _userCompany,
            string _userDivision,
            string _userTeam,
            string _userName,
            string _userEmail,
            ulong _userCompanyId,
            ulong _userDivisionId,
            ulong _userTeamId,
            ulong _licenseId,
            ulong _signature1,
            ulong _signature2,
            ulong _signature3,
            ulong _signature4,
            Version _versionStart,
            Version _versionEnd,
            NmsslProductGroupId _productGroup,
            NmsslProductLevelId _productLevel,
            NmsslLicenseType _licenseType,
            NmsslPermissionId _permissions,
            DateTime _utcIssued,
            DateTime _utcStart,
            DateTime _utcStop,
            int _deviceCount,
            Int64 _netClients,
            Version _requiresVer1,
            Version _requiresVer2,
            Version _requiresVer3,
            Version _requiresVer4) {
            // Always stamps the newest format, so Save on this instance writes the dependency mask
            // block.
            this.FileVersion = maxVersion;
            this.IsValid = true;
            this.HasStoreSubscription = _hasStoreSubscription;
            this.IssuerId = _issuerId;
            this.ValidityDetails = string.Empty;
            this.FileName = string.Empty;
            this.UserCompany = _userCompany;
            this.UserDivision = _userDivision;
            this.UserTeam = _userTeam;
            this.UserName = _userName;
            this.UserEmail = _userEmail;
            this.UserCompanyId = _userCompanyId;
            this.UserDivisionId = _userDivisionId;
            this.UserTeamId = _userTeamId;
            this.LicenseId = _licenseId;
            this.Signature1 = _signature1;
            this.Signature2 = _signature2;
            this.Signature3 = _signature3;
            this.Signature4 = _signature4;
            this.VersionStart = _versionStart;
            this.VersionEnd = _versionEnd;
            this.ProductGroup = _productGroup;
            this.ProductLevel = _productLevel;
            this.LicenseType = _licenseType;
            this.Permissions = _permissions;
            this.UtcIssued = _utcIssued;
            this.UtcStart = _utcStart;
            this.UtcStop = _utcStop;
            this.DeviceCount = _deviceCount;
            this.NetClients = _netClients;
            this.RequiresVer1 = _requiresVer1;
            this.RequiresVer2 = _requiresVer2;
            this.RequiresVer3 = _requiresVer3;
            this.RequiresVer4 = _requiresVer4;
            this.Components = RoArrs<NmsslLicense>.Empty;
            this.DoAssertValid();
        }

        /// <summary>
        /// Builds an invalid placeholder that keeps only the file name, the details text and the
        /// license id. Every other field is zeroed, empty or _INVALID, and the three dates share
        /// one fixed UTC moment. Because IsValid is false, DoAssertValid returns at once, and the
        /// merge constructor skips this instance.
        /// </summary>
        internal NmsslLicense(
            string _fileName,
            string _validityDetails,
            ulong _licenseId) {
            this.FileVersion = maxVersion;
            this.IsValid = false;
            this.HasStoreSubscription = false;
            this.IssuerId = 0;
            this.ValidityDetails = _validityDetails;
            this.FileName = _fileName;
            this.UserCompany = string.Empty;
            this.UserDivision = string.Empty;
            this.UserTeam = string.Empty;
            this.UserName = string.Empty;
            this.UserEmail = string.Empty;
            this.UserCompanyId = 0;
            this.UserDivisionId = 0;
            this.UserTeamId = 0;
            this.LicenseId = _licenseId;
            this.Signature1 = 0;
            this.Signature2 = 0;
            this.Signature3 = 0;
            this.Signature4 = 0;
            this.VersionStart = null;
            this.VersionEnd = null;
            this.ProductGroup = NmsslProductGroupId._INVALID;
            this.ProductLevel = NmsslProductLevelId._INVALID;
            this.LicenseType = NmsslLicenseType._INVALID;
            this.Permissions = NmsslPermissionId.NO_PERMISSIONS;
            this.UtcIssued = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            this.UtcStart = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            this.UtcStop = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            this.DeviceCount = 0;
            this.NetClients = 0;
            this.RequiresVer1 = null;
            this.RequiresVer2 = null;
            this.RequiresVer3 = null;
            this.RequiresVer4 = null;
            this.Components = RoArrs<NmsslLicense>.Empty;
            this.DoAssertValid();
        }

        /// <summary>
        /// Parses one license from a stream. The stream must begin with a file version, the four
        /// header signatures, and then the fields in the order Save writes them. A failed version
        /// or signature check goes to ShipAssert.TestContent with pos, and each later read relies
        /// on the previous one having left the stream at the next field.
        /// </summary>
        internal NmsslLicense(
            string _strFileName,
            Stream stream,
            StreamUtil streamUtil,
            FilePos pos) {
            // Example: a stream that begins with 255 or 258 fails this range check before any
            // signature is read.
            ushort _fileVersion = streamUtil.ReadUShort(stream);
            ShipAssert.TestContent(_fileVersion >= minVersion && _fileVersion <= maxVersion, "NmsslLicense: Unsupported version.", pos);
            // The && chain stops at the first mismatch, so the remaining signature ulongs are not
            // read once one of them differs.
            ShipAssert.TestContent(
                ulSignature1 == streamUtil.ReadULong(stream) &&
                ulSignature2 == streamUtil.ReadULong(stream) &&
                ulSignature3 == streamUtil.ReadULong(stream) &&
                ulSignature4 == streamUtil.ReadULong(stream),
                "NmsslLicense: Unsupported version.", pos);
            this.FileVersion = _fileVersion;
            this.IsValid = true;
            // The file format has no field for store subscription, validity details or the file
            // name. Parsed licenses therefore always have HasStoreSubscription false, and FileName
            // comes from the caller.
            this.HasStoreSubscription = false;
            this.ValidityDetails = string.Empty;
            this.FileName = _strFileName;
            // The field order from here to NetClients must match Save exactly. Moving one read
            // shifts every later field.
            this.IssuerId = streamUtil.ReadULong(stream);
            this.UserCompany = streamUtil.ReadString(stream, MaxLen_UserCompany);
            this.UserDivision = streamUtil.ReadString(stream, MaxLen_UserDivision);
            this.UserTeam = streamUtil.ReadString(stream, MaxLen_UserTeam);
            this.UserName = streamUtil.ReadString(stream, MaxLen_UserName);
            this.UserEmail = streamUtil.ReadString(stream, MaxLen_UserEmail);
            this.UserCompanyId = streamUtil.ReadULong(stream);
            this.UserDivisionId = streamUtil.ReadULong(stream);
            this.UserTeamId = streamUtil.ReadULong(stream);
            this.LicenseId = streamUtil.ReadULong(stream);
            this.Signature1 = streamUtil.ReadULong(stream);
            this.Signature2 = streamUtil.ReadULong(stream);
            this.Signature3 = streamUtil.ReadULong(stream);
            this.Signature4 = streamUtil.ReadULong(stream);
            this.VersionStart = streamUtil.ReadVersion(stream);
            this.VersionEnd = streamUtil.ReadVersion(stream);
            this.ProductGroup = (NmsslProductGroupId)streamUtil.ReadInt(stream);
            this.ProductLevel = (NmsslProductLevelId)streamUtil.ReadInt(stream);
            this.LicenseType = (NmsslLicenseType)streamUtil.ReadInt(stream);
            this.Permissions = (NmsslPermissionId)streamUtil.ReadULong(stream);
            this.UtcIssued = streamUtil.ReadDateTime(stream);
            this.UtcStart = streamUtil.ReadDateTime(stream);
            this.UtcStop = streamUtil.ReadDateTime(stream);

            this.DeviceCount = streamUtil.ReadInt(stream);
            this.NetClients = streamUtil.ReadLong(stream);
            this.Components = RoArrs<NmsslLicense>.Empty;

            // Only version 257 files carry the dependency mask byte. For version 256 the mask is
            // treated as 0, so all four RequiresVer fields stay null and nothing more is read.
            byte mask = _fileVersion >= 0x101 /*257*/ ? streamUtil.ReadByte(stream) : (byte)0;
            // Each set bit means one version follows, and the versions are read in bit order.
            // Example: a mask of 0x05 reads two versions, the first into RequiresVer1 and the
            // second into RequiresVer3, while RequiresVer2 and RequiresVer4 stay null.
            this.RequiresVer1 = (mask & 0x01) != 0x00 ? streamUtil.ReadVersion(stream) : null;
            this.RequiresVer2 = (mask & 0x02) != 0x00 ? streamUtil.ReadVersion(stream) : null;
            this.RequiresVer3 = (mask & 0x04) != 0x00 ? streamUtil.ReadVersion(stream) : null;
            this.RequiresVer4 = (mask & 0x08) != 0x00 ? streamUtil.ReadVersion(stream) : null;

            // Each user string is checked again against its own MaxLen constant, the same limit
            // ReadString was given.
            Util.EmptyStringIfTooLong(ref this.UserCompany, MaxLen_UserCompany);
            Util.EmptyStringIfTooLong(ref this.UserDivision, MaxLen_UserDivision);
            Util.EmptyStringIfTooLong(ref this.UserTeam, MaxLen_UserTeam);
            Util.EmptyStringIfTooLong(ref this.UserName, MaxLen_UserName);
            Util.EmptyStringIfTooLong(ref this.UserEmail, MaxLen_UserEmail);
            this.DoAssertValid();
        }

        /// <summary>
        /// Merges the licenses in lstLics that are valid, have started, have not expired, fit
        /// assemblyVersion, have DeviceCount &gt; 0 and have their RequiresVer dependencies met.
        /// The first qualifying license supplies every field. Each later one from the same issuer
        /// narrows the time and version windows and the device count, ORs permissions, sums net
        /// clients, and blanks fields that disagree. A later license from another issuer makes the
        /// result invalid. If nothing qualifies, IsValid stays false and the defaults below are
        /// kept.
        /// </summary>
        internal NmsslLicense(DateTime utcNow, Version assemblyVersion, IList<NmsslLicense> lstLics) {
            //Merge a group of licenses.
            bool _isValid = false;
            bool _hasStoreSubscription = false;
            ulong _issuerId = 0;
            string _validityDetails = string.Empty;
            string _fileName = string.Empty;

            string _userCompany = string.Empty;
            string _userDivision = string.Empty;
            string _userTeam = string.Empty;
            string _userName = string.Empty;
            string _userEmail = string.Empty;
            ulong _userCompanyId = 0;
            ulong _userDivisionId = 0;
            ulong _userTeamId = 0;

            ulong _licenseId = 0;
            ulong _signature1 = 0;
            ulong _signature2 = 0;
            ulong _signature3 = 0;
            ulong _signature4 = 0;
            Version _versionStart = null;
            Version _versionEnd = null;
            NmsslProductGroupId _productGroup = NmsslProductGroupId._INVALID;
            NmsslProductLevelId _productLevel = NmsslProductLevelId._INVALID;
            NmsslLicenseType _licenseType = NmsslLicenseType._INVALID;
            NmsslPermissionId _permissions = NmsslPermissionId.NO_PERMISSIONS;
            // All three dates default to utcNow so that an empty merge still holds UTC values.
            // Merged results also set UtcIssued to utcNow, which satisfies the UtcIssued <=
            // UtcStop rule because every merged license has UtcStop >= utcNow.
            DateTime _utcIssued = utcNow;
            DateTime _utcStart = utcNow;
            DateTime _utcStop = utcNow;

            int _deviceCount = 0;
            Int64 _netClients = 0;

            //Our plan is to use licenses that are currently in their usable time range,
            //Work out dependencies, and ignore invalid networks clients.
            List<NmsslLicense> lstLicsToMerge = new List<NmsslLicense>(lstLics.Count);
            // First pass: collects every valid license whose window contains utcNow, with both
            // ends inclusive. These are the licenses that can satisfy another license's
            // RequiresVer dependencies, whatever their own version range or device count.
            for (int ixLic = 0; ixLic < lstLics.Count; ++ixLic) {
                NmsslLicense lic = lstLics[ixLic];
                if (lic != null && lic.IsValid && !(lic.UtcStart > utcNow) && !(lic.UtcStop < utcNow)) {
                    lstLicsToMerge.Add(lic);
                }
            }
            // lstUsableLics collects the licenses that actually merge into the result.
            // netClientsGhost adds up NetClients from in-window licenses that cannot be used with
            // this assembly version or have no devices.
            List<NmsslLicense> lstUsableLics = new List<NmsslLicense>(lstLics.Count);
            long netClientsGhost = 0;

            for (int ixLic = 0; ixLic < lstLics.Count; ++ixLic) {
                //Licenses not usable with the current version still count their net clients.
                NmsslLicense lic = lstLics[ixLic];
                if (lic != null && lic.IsValid && !(lic.UtcStart > utcNow) && !(lic.UtcStop < utcNow)) {
                    // Sets one bit for each dependency version the license declares. Below, a bit
                    // is cleared as soon as any in-window license covers that version. Example:
                    // RequiresVer1 = 2.5 is met by a license with VersionStart 2.0 and VersionEnd
                    // 3.0, because 2.5 >= 2.0 and 2.5 < 3.0.
                    int mustMatchMask = (lic.RequiresVer1 != null ? 0x01 : 0x00) |
                                        (lic.RequiresVer2 != null ? 0x02 : 0x00) |
                                        (lic.RequiresVer3 != null ? 0x04 : 0x00) |
                                        (lic.RequiresVer4 != null ? 0x08 : 0x00);
                    if (mustMatchMask != 0x00) {
                        // The license being checked is also in lstLicsToMerge, so a dependency
                        // that falls inside its own version range counts as met.
                        for (int ix = 0; ix < lstLicsToMerge.Count; ++ix) {
                            NmsslLicense cross = lstLicsToMerge[ix];
                            if (lic.RequiresVer1 != null && lic.RequiresVer1 >= cross.VersionStart && lic.RequiresVer1 < cross.VersionEnd) { mustMatchMask &= ~0x01; }
                            if (lic.RequiresVer2 != null && lic.RequiresVer2 >= cross.VersionStart && lic.RequiresVer2 < cross.VersionEnd) { mustMatchMask &= ~0x02; }
                            if (lic.RequiresVer3 != null && lic.RequiresVer3 >= cross.VersionStart && lic.RequiresVer3 < cross.VersionEnd) { mustMatchMask &= ~0x04; }
                            if (lic.RequiresVer4 != null && lic.RequiresVer4 >= cross.VersionStart && lic.RequiresVer4 < cross.VersionEnd) { mustMatchMask &= ~0x08; }
                        }
                    }
                    // The version and device check comes before the dependency check. A license
                    // outside the assembly's version range adds its net clients to the ghost total
                    // even if its dependencies are unmet. A license that fits the version but has
                    // unmet dependencies adds nothing at all.
                    if (lic.VersionStart > assemblyVersion || lic.VersionEnd <= assemblyVersion || lic.DeviceCount <= 0) {
                        netClientsGhost += lic.NetClients;
                    } else if (mustMatchMask == 0x00) {
                        lstUsableLics.Add(lic);
                        // The first usable license is copied whole, including its LicenseId. If it
                        // stays the only one, Components remains empty and the result is just that
                        // license's data.
                        if (lstUsableLics.Count == 1) {
                            //First license in the list.
                            _isValid = lic.IsValid;
                            _issuerId = lic.IssuerId;
                            _validityDetails = lic.ValidityDetails;
                            _fileName = lic.FileName;
                            _userCompany = lic.UserCompany;
                            _userDivision = lic.UserDivision;
                            _userTeam = lic.UserTeam;
                            _userName = lic.UserName;
                            _userEmail = lic.UserEmail;
                            _userCompanyId = lic.UserCompanyId;
                            _userDivisionId = lic.UserDivisionId;
                            _userTeamId = lic.UserTeamId;
                            _licenseId = lic.LicenseId;
                            _signature1 = lic.Signature1;
                            _signature2 = lic.Signature2;
                            _signature3 = lic.Signature3;
                            _signature4 = lic.Signature4;
                            _versionStart = lic.VersionStart;
                            _versionEnd = lic.VersionEnd;
                            _productGroup = lic.ProductGroup;
                            _productLevel = lic.ProductLevel;
                            _licenseType = lic.LicenseType;
                            _permissions = lic.Permissions;
                            _utcIssued = lic.UtcIssued;
                            _utcStart = lic.UtcStart;
                            _utcStop = lic.UtcStop;
                            _deviceCount = lic.DeviceCount;
                            _netClients = lic.NetClients;
                            _hasStoreSubscription = lic.HasStoreSubscription;
                        } else {
                            //Subsequent license of the subtype list.
                            if (_issuerId != lic.IssuerId) {
                                //Version subsets are nice, but not if the licenses are from different issuers.
                                _isValid = false;
                                // A second issuer makes the whole result invalid and clears every
                                // field. The loop then stops, so later licenses are not looked at.
                                // Both usable licenses stay in lstUsableLics, so Components can
                                // still hold entries, and DoAssertValid does not check them
                                // because IsValid is false.
                                _hasStoreSubscription = false;
                                _issuerId = 0;
                                _validityDetails = string.Empty;
                                _fileName = string.Empty;
                                _userCompany = string.Empty;
                                _userDivision = string.Empty;
                                _userTeam = string.Empty;
                                _userName = string.Empty;
                                _userEmail = string.Empty;
                                _userCompanyId = 0;
                                _userDivisionId = 0;
                                _userTeamId = 0;
                                _licenseId = 0;
                                _signature1 = 0;
                                _signature2 = 0;
                                _signature3 = 0;
                                _signature4 = 0;
                                _versionStart = null;
                                _versionEnd = null;
                                _productGroup = NmsslProductGroupId._INVALID;
                                _productLevel = NmsslProductLevelId._INVALID;
                                _licenseType = NmsslLicenseType._INVALID;
                                _permissions = NmsslPermissionId.NO_PERMISSIONS;
                                _utcIssued = utcNow;
                                _utcStart = utcNow;
                                _utcStop = utcNow;
                                _deviceCount = 0;
                                _netClients = 0;
                                // Clears ghost clients collected so far, so the final net client
                                // count stays 0.
                                netClientsGhost = 0;
                                break;
                            } else {
                                //Valid merge.
                                _utcIssued = utcNow; //We avoid multiplying history.
                                // The time window becomes the intersection of the two windows.
                                // Example: Jan 1–Dec 31 merged with Mar 1–Jun 30 gives Mar 1–Jun
                                // 30. A merged license has no single id of its own, so LicenseId
                                // becomes 0, as DoAssertValid requires when Components is not
                                // empty.
                                _utcStart = Util.MaxDtSameKind(_utcStart, lic.UtcStart);
                                _utcStop = Util.MinDtSameKind(_utcStop, lic.UtcStop);
                                _licenseId = 0;
                                // The version range also narrows to the intersection. Example:
                                // [1.0, 3.0) merged with [2.0, 4.0) gives [2.0, 3.0), which still
                                // contains assemblyVersion because both licenses passed the
                                // version check.
                                if (_versionStart == null || _versionStart < lic.VersionStart) {
                                    _versionStart = lic.VersionStart;
                                }
                                if (_versionEnd == null || _versionEnd > lic.VersionEnd) {
                                    _versionEnd = lic.VersionEnd;
                                }
                                // Any difference in group, level or type is recorded as the
                                // COMBINATION value, not as either license's own value.
                                if (_productGroup != lic.ProductGroup) {
                                    _productGroup = NmsslProductGroupId.BakEx_COMBINATION;
                                }
                                if (_productLevel != lic.ProductLevel) {
                                    _productLevel = NmsslProductLevelId.COMBINATION;
                                }
                                if (_licenseType != lic.LicenseType) {
                                    _licenseType = NmsslLicenseType.COMBINATION;
                                }
                                // The user fields form a hierarchy. A company mismatch also blanks
                                // division and team, and a division mismatch also blanks team.
                                // Once a string is blanked, every later license differs from it,
                                // so it stays empty for the rest of the merge.
                                if (!string.Equals(_userCompany, lic.UserCompany, StringComparison.Ordinal)) {
                                    _userCompany = string.Empty;
                                    _userDivision = string.Empty;
                                    _userTeam = string.Empty;
                                }
                                if (!string.Equals(_userDivision, lic.UserDivision, StringComparison.Ordinal)) {
                                    _userDivision = string.Empty;
                                    _userTeam = string.Empty;
                                }
                                if (!string.Equals(_userTeam, lic.UserTeam, StringComparison.Ordinal)) {
                                    _userTeam = string.Empty;
                                }
                                if (!string.Equals(_userName, lic.UserName, StringComparison.Ordinal)) {
                                    _userName = string.Empty;
                                }
                                if (!string.Equals(_userEmail, lic.UserEmail, StringComparison.Ordinal)) {
                                    _userEmail = string.Empty;
                                }
                                // The ids follow the same company, division, team hierarchy and
                                // clear the matching strings as well. Matching names alone
                                // therefore do not survive when the ids differ.
                                if (_userCompanyId != lic.UserCompanyId) {
                                    _userCompany = string.Empty;
                                    _userDivision = string.Empty;
                                    _userTeam = string.Empty;
                                    _userCompanyId = 0;
                                    _userDivisionId = 0;
                                    _userTeamId = 0;
                                }
                                if (_userDivisionId != lic.UserDivisionId) {
                                    _userDivision = string.Empty;
                                    _userTeam = string.Empty;
                                    _userDivisionId = 0;
                                    _userTeamId = 0;
                                }
                                if (_userTeamId != lic.UserTeamId) {
                                    _userTeam = string.Empty;
                                    _userTeamId = 0;
                                }
                                // Permissions are the union of all merged licenses, while net
                                // clients are summed. Example: 10 and 4 give 14 before ghost
                                // clients are added.
                                _permissions |= lic.Permissions;
                                _netClients += lic.NetClients; //Does not include the ghost clients.
                                _hasStoreSubscription |= lic.HasStoreSubscription;
                                // Example: licenses with 5 and 3 devices merge to 3.
                                _deviceCount = Math.Min(_deviceCount, lic.DeviceCount); //Subset licenses always Min and we don't need to worry about NetClients affected because the devices ratio to the netclients are per license.
                            }
                        }
                    }
                }
            }

            // NetClients is never negative on a valid license, so netClientsGhost is >= 0 here and
            // this adds the ghost clients to the total.
            _netClients = Math.Max(_netClients, _netClients + netClientsGhost);

            this.IsValid = _isValid;
            this.HasStoreSubscription = _hasStoreSubscription;
            this.IssuerId = _issuerId;
            this.ValidityDetails = _validityDetails;
            this.FileName = _fileName;
            this.UserCompany = _userCompany;
            this.UserDivision = _userDivision;
            this.UserTeam = _userTeam;
            this.UserName = _userName;
            this.UserEmail = _userEmail;
            this.UserCompanyId = _userCompanyId;
            this.UserDivisionId = _userDivisionId;
            this.UserTeamId = _userTeamId;
            this.LicenseId = _licenseId;
            this.Signature1 = _signature1;
            this.Signature2 = _signature2;
            this.Signature3 = _signature3;
            this.Signature4 = _signature4;
            this.VersionStart = _versionStart;
            this.VersionEnd = _versionEnd;
            this.ProductGroup = _productGroup;
            this.ProductLevel = _productLevel;
            this.LicenseType = _licenseType;
            this.Permissions = _permissions;
            this.UtcIssued = _utcIssued;
            this.UtcStart = _utcStart;
            this.UtcStop = _utcStop;
            this.DeviceCount = _deviceCount;
            this.NetClients = _netClients;
            // Components is filled only when at least two licenses were merged. With one usable
            // license, the result keeps that license's nonzero LicenseId and needs no component
            // list.
            this.Components = lstUsableLics.Count > 1 ? new RoArr<NmsslLicense>(lstUsableLics) : RoArrs<NmsslLicense>.Empty;
            this.DoAssertValid();
        }

        /// <summary>
        /// Checks the field rules for a valid instance, one ShipAssert.TestCode per group, each
        /// with its own code string. Invalid instances are not checked.
        /// </summary>
        private void DoAssertValid() {
            if (!this.IsValid) {
                return;//Invalid licenses can have anything in their fields.
            }
            // Requires a nonzero upper 32 bits. Example: 0x1_0000_0000 passes, while 0xFFFF_FFFF
            // fails.
            ShipAssert.TestCode(this.IssuerId >> 32 != 0ul, "AARF");
            // Version ranges are half-open, [VersionStart, VersionEnd), as IsUsable and the
            // merge's version checks read them, so an empty range is rejected.
            ShipAssert.TestCode(this.VersionStart != null && this.VersionEnd != null && this.VersionStart < this.VersionEnd, "ABQL");
            ShipAssert.TestCode(
                this.ProductGroup == NmsslProductGroupId.BakEx_COMBINATION ||
                this.ProductGroup == NmsslProductGroupId.BakEx_Mobile ||
                this.ProductGroup == NmsslProductGroupId.BakEx_Desktop ||
                this.ProductGroup == NmsslProductGroupId.BakEx_Server, "AARE");
            // Checks the numeric range first, 256 to 1872 inclusive, and then the exact list of
            // allowed level values.
            ShipAssert.TestCode((int)this.ProductLevel >= 256 && (int)this.ProductLevel < 1873, "AARD");
            ShipAssert.TestCode(
                this.ProductLevel == NmsslProductLevelId.COMBINATION ||
                this.ProductLevel == NmsslProductLevelId.Free ||
                this.ProductLevel == NmsslProductLevelId.Free_Custom ||
                this.ProductLevel == NmsslProductLevelId.Home ||
                this.ProductLevel == NmsslProductLevelId.Home_Custom ||
                this.ProductLevel == NmsslProductLevelId.Light ||
                this.ProductLevel == NmsslProductLevelId.Light_Custom ||
                this.ProductLevel == NmsslProductLevelId.Pro ||
                this.ProductLevel == NmsslProductLevelId.Pro_Custom ||
                this.ProductLevel == NmsslProductLevelId.Enterprise ||
                this.ProductLevel == NmsslProductLevelId.Enterprise_Custom ||
                this.ProductLevel == NmsslProductLevelId.Ultimate ||
                this.ProductLevel == NmsslProductLevelId.Ultimate_Custom
                , "AARC");
            // LicenseType must lie between 256 and 2304, both ends inclusive.
            ShipAssert.TestCode((int)this.LicenseType >= 256 && (int)this.LicenseType <= 2304, "AARB");
            // All dates must be UTC, with UtcStart <= UtcStop and UtcIssued <= UtcStop. Components
            // may not be null, and a non-empty Components requires LicenseId to be 0.
            ShipAssert.TestCode(
                this.UtcIssued.Kind == DateTimeKind.Utc &&
                this.UtcStart.Kind == DateTimeKind.Utc &&
                this.UtcStop.Kind == DateTimeKind.Utc &&
                this.UtcStart <= this.UtcStop &&
                this.UtcIssued <= this.UtcStop &&
                !this.Components.IsNull &&
                (this.Components.Length == 0 || this.LicenseId == 0L)
                , "AARA");
            // User strings may be empty but not null, and the device and net client counts may not
            // be negative.
            ShipAssert.TestCode(this.UserCompany != null && this.UserDivision != null && this.UserTeam != null && this.UserName != null && this.UserEmail != null && this.DeviceCount >= 0 && this.NetClients >= 0, "AAQZ");
            // A license must grant at least one device or one net client.
            ShipAssert.TestCode(this.DeviceCount > 0 || this.NetClients > 0, "ACAR");
            // A single, unmerged license needs a nonzero id and either a company or a user name.
            // Merged results are exempt because merging can blank both.
            if (this.Components.Length == 0) {
                ShipAssert.TestCode(this.LicenseId != 0L && (this.UserCompany.Length > 0 || this.UserName.Length > 0), "AAQY");
            }
        }

        /// <summary>
        /// Inclusive: a license whose UtcStart equals utcNow has begun.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal bool HasBegun(DateTime utcNow) {
            return this.UtcStart <= utcNow;
        }

        /// <summary>
        /// Strict: at utcNow == UtcStop the license has not yet expired, the same boundary the
        /// merge constructor uses.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal bool HasExpired(DateTime utcNow) {
            return this.UtcStop < utcNow;
        }

        /// <summary>
        /// Combines the inclusive time window with the half-open version range. Example: a range of
        /// [2.0, 3.0) accepts 2.0 and 2.9 but rejects 3.0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal bool IsUsable(DateTime utcNow, Version assemblyVersion) {
            return this.HasBegun(utcNow) && !this.HasExpired(utcNow) && this.VersionStart <= assemblyVersion && this.VersionEnd > assemblyVersion;
        }

        /// <summary>
        /// Compares every field, including FileName and ValidityDetails, so the same license loaded
        /// from two different files is not equal. The first block also compares whether each
        /// RequiresVer is set and the component counts, and it returns false at the first
        /// difference.
        /// </summary>
        internal bool Equals(NmsslLicense other) {
            if (other == null ||
                !Util.EqualsBool(this.Components.IsNull, other.Components.IsNull) ||
                !Util.EqualsBool(this.IsValid, other.IsValid) ||
                !Util.EqualsBool(this.HasStoreSubscription, other.HasStoreSubscription) ||
                this.IssuerId != other.IssuerId ||
                !string.Equals(this.ValidityDetails, other.ValidityDetails, StringComparison.Ordinal) ||
                !string.Equals(this.FileName, other.FileName, StringComparison.Ordinal) ||
                !string.Equals(this.UserCompany, other.UserCompany, StringComparison.Ordinal) ||
                !string.Equals(this.UserDivision, other.UserDivision, StringComparison.Ordinal) ||
                !string.Equals(this.UserTeam, other.UserTeam, StringComparison.Ordinal) ||
                !string.Equals(this.UserName, other.UserName, StringComparison.Ordinal) ||
                !string.Equals(this.UserEmail, other.UserEmail, StringComparison.Ordinal) ||
                this.UserCompanyId != other.UserCompanyId ||
                this.UserDivisionId != other.UserDivisionId ||
                this.UserTeamId != other.UserTeamId ||
                this.LicenseId != other.LicenseId ||
                this.Signature1 != other.Signature1 ||
                this.Signature2 != other.Signature2 ||
                this.Signature3 != other.Signature3 ||
                this.Signature4 != other.Signature4 ||
                this.VersionStart != other.VersionStart ||
                this.VersionEnd != other.VersionEnd ||
                this.ProductGroup != other.ProductGroup ||
                this.ProductLevel != other.ProductLevel ||
                this.LicenseType != other.LicenseType ||
                this.Permissions != other.Permissions ||
                this.UtcIssued != other.UtcIssued ||
                this.UtcStart != other.UtcStart ||
                this.UtcStop != other.UtcStop ||
                this.DeviceCount != other.DeviceCount ||
                this.NetClients != other.NetClients ||
                this.Components.SafeLength != other.Components.SafeLength ||
                !Util.EqualsEqNull(this.RequiresVer1, other.RequiresVer1) ||
                !Util.EqualsEqNull(this.RequiresVer2, other.RequiresVer2) ||
                !Util.EqualsEqNull(this.RequiresVer3, other.RequiresVer3) ||
                !Util.EqualsEqNull(this.RequiresVer4, other.RequiresVer4)
                ) {
                return false;
            }
            // Compares the dependency version values themselves where this side has one set.
            if (this.RequiresVer1 != null && this.RequiresVer1 != other.RequiresVer1 ||
                this.RequiresVer2 != null && this.RequiresVer2 != other.RequiresVer2 ||
                this.RequiresVer3 != null && this.RequiresVer3 != other.RequiresVer3 ||
                this.RequiresVer4 != null && this.RequiresVer4 != other.RequiresVer4) {
                return false;
            }
            // Compares components pairwise by recursive Equals. The SafeLength check above keeps
            // every other.Components[ix] in range.
            if (!this.Components.IsNull) {
                for (int ix = 0; ix < this.Components.Length; ++ix) {
                    if (!Util.EqualsEqNull(this.Components[ix], other.Components[ix]) || !this.Components[ix].Equals(other.Components[ix])) {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Serializes a single license in the exact order the stream constructor reads it. IsValid,
        /// HasStoreSubscription, ValidityDetails and FileName are not written.
        /// </summary>
        internal void Save(Stream stream, StreamUtil streamUtil) {
            // Merged licenses, that is ones with components, are refused.
            ShipAssert.TestCode(this.Components.SafeLength == 0, "AAQX");
            // Writes the instance's own FileVersion. A license parsed from a version 256 file is
            // therefore saved as 256 again, without the dependency block.
            streamUtil.WriteUShort(stream, this.FileVersion);
            streamUtil.WriteULong(stream, ulSignature1);
            streamUtil.WriteULong(stream, ulSignature2);
            streamUtil.WriteULong(stream, ulSignature3);
            streamUtil.WriteULong(stream, ulSignature4);
            streamUtil.WriteULong(stream, this.IssuerId);
            streamUtil.WriteString(stream, this.UserCompany);
            streamUtil.WriteString(stream, this.UserDivision);
            streamUtil.WriteString(stream, this.UserTeam);
            streamUtil.WriteString(stream, this.UserName);
            streamUtil.WriteString(stream, this.UserEmail);
            streamUtil.WriteULong(stream, this.UserCompanyId);
            streamUtil.WriteULong(stream, this.UserDivisionId);
            streamUtil.WriteULong(stream, this.UserTeamId);
            streamUtil.WriteULong(stream, this.LicenseId);
            streamUtil.WriteULong(stream, this.Signature1);
            streamUtil.WriteULong(stream, this.Signature2);
            streamUtil.WriteULong(stream, this.Signature3);
            streamUtil.WriteULong(stream, this.Signature4);
            streamUtil.WriteVersion(stream, this.VersionStart);
            streamUtil.WriteVersion(stream, this.VersionEnd);
            streamUtil.WriteInt(stream, (int)this.ProductGroup);
            streamUtil.WriteInt(stream, (int)this.ProductLevel);
            streamUtil.WriteInt(stream, (int)this.LicenseType);
            streamUtil.WriteULong(stream, (ulong)this.Permissions);
            streamUtil.WriteDateTime(stream, this.UtcIssued);
            streamUtil.WriteDateTime(stream, this.UtcStart);
            streamUtil.WriteDateTime(stream, this.UtcStop);
            streamUtil.WriteInt(stream, this.DeviceCount);
            streamUtil.WriteLong(stream, this.NetClients);
            // Mirrors the read side: a bit mask of the set dependencies, then only the set
            // versions, in bit order.
            if (this.FileVersion >= 0x101 /*257*/ ) {
                streamUtil.WriteByte(stream, (byte)(
                    (this.RequiresVer1 != null ? 0x01 : 0) |
                    (this.RequiresVer2 != null ? 0x02 : 0) |
                    (this.RequiresVer3 != null ? 0x04 : 0) |
                    (this.RequiresVer4 != null ? 0x08 : 0)
                ));
                if (this.RequiresVer1 != null) { streamUtil.WriteVersion(stream, this.RequiresVer1); }
                if (this.RequiresVer2 != null) { streamUtil.WriteVersion(stream, this.RequiresVer2); }
                if (this.RequiresVer3 != null) { streamUtil.WriteVersion(stream, this.RequiresVer3); }
                if (this.RequiresVer4 != null) { streamUtil.WriteVersion(stream, this.RequiresVer4); }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal bool SupportsProductId(NmsslProductGroupId groupId, NmsslProductLevelId levelId) {
            return SupportsProductGroupId(groupId) && SupportsProductLevelId(levelId);
        }

        /// <summary>
        /// An exact match always passes. Desktop and Server licenses also serve each other and
        /// serve Mobile requests. A Mobile or COMBINATION license serves only its own exact group.
        /// </summary>
        internal bool SupportsProductGroupId(NmsslProductGroupId groupId) {
            return groupId == this.ProductGroup ||
                (groupId == NmsslProductGroupId.BakEx_Server && this.ProductGroup == NmsslProductGroupId.BakEx_Desktop) ||
                (groupId == NmsslProductGroupId.BakEx_Desktop && this.ProductGroup == NmsslProductGroupId.BakEx_Server) ||
                (groupId == NmsslProductGroupId.BakEx_Mobile && (this.ProductGroup == NmsslProductGroupId.BakEx_Desktop || this.ProductGroup == NmsslProductGroupId.BakEx_Server))
                ;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool SupportsProductLevelId(NmsslProductLevelId levelId) {
            // Relies on the numeric order of the level enum values: the license supports any level
            // whose value is less than or equal to its own.
            return (int)this.ProductLevel >= (int)levelId;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal bool HasAnyPermission(NmsslPermissionId _permissions) {
            // Returns false when the argument has no flags set.
            return (this.Permissions & _permissions) != 0L;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal bool HasAllPermission(NmsslPermissionId _permissions) {
            // Returns true when the argument has no flags set, because the masked result is then 0
            // and equals the argument.
            return (this.Permissions & _permissions) == _permissions;
        }
    }
}
