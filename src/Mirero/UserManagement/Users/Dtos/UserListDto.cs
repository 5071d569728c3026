/*
 * Holds one user's row for account list views: name, contact and picture fields, roles, last login
 * and creation times, the active flag and WeChat binding state. A small role id and name pair type
 * sits alongside it.
 */
using System;
using Abp.Application.Services.Dto;
using Abp.AutoMapper;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using System.Collections.Generic;
using Mirero.Saas.Users.Dto;

namespace Mirero.UserManagement.Users.Dtos
{
    /// <summary>
    /// 用户账户列表视图
    /// </summary>
    public class UserListDto : EntityDto<long>, IPassivable, IHasCreationTime
    {
        public string UserChName { get; set; }

        public string UserName { get; set; }

        public string EmailAddress { get; set; }

        public string PhoneNumber { get; set; }

        public Guid? ProfilePictureId { get; set; }

        public bool IsEmailConfirmed { get; set; }

        /// <summary>
        /// Roles uses UserRoleDto, not the UserListRoleDto declared below.
        /// </summary>
        public List<UserRoleDto> Roles { get; set; }

        public DateTime? LastLoginTime { get; set; }

        public DateTime CreationTime { get; set; }

        /// <summary>
        /// IsActive and CreationTime satisfy the IPassivable and IHasCreationTime interfaces
        /// declared on the class.
        /// </summary>
        public bool IsActive { get; set; }
        /// <summary>
        /// 是否绑定微信
        /// </summary>
        public bool IsBindWeChat { get; set; }
        /// <summary>
        /// 微信昵称
        /// </summary>
        public string WeChatNickName { get; set; }
    }

    /// <summary>
    /// 用户角色列表视图
    /// </summary>
    public class UserListRoleDto
    {
        /// <summary>
        /// RoleId is an int, while the user's own Id from EntityDto is a long.
        /// </summary>
        public int RoleId { get; set; }

        public string RoleName { get; set; }
    }
}
