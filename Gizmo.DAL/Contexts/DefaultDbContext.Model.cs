using Gizmo.DAL.Entities;
using Microsoft.EntityFrameworkCore;

namespace Gizmo.DAL.Contexts
{
    public partial class DefaultDbContext
    {
        /// <summary>
        /// Relations that the naming conventions do not find by themselves.
        /// </summary>
        private static void OnModelRelations(ModelBuilder modelBuilder)
        {
            // Credentials and picture share the key of their user.
            modelBuilder.Entity<User>().HasOne(user => user.UserCredential).WithOne().HasForeignKey<UserCredential>(credential => credential.Id);
            modelBuilder.Entity<User>().HasOne(user => user.UserPicture).WithOne().HasForeignKey<UserPicture>(picture => picture.Id);
            // A waiting line shares the key of its host group.
            modelBuilder.Entity<HostGroup>().HasOne(group => group.WaitingLine).WithOne().HasForeignKey<HostGroupWaitingLine>(line => line.Id);
            // Application and executable images share the key of their owner.
            modelBuilder.Entity<App>().HasOne(app => app.Image).WithOne(image => image.App).HasForeignKey<AppImage>(image => image.Id);
            modelBuilder.Entity<AppExe>().HasOne(exe => exe.Image).WithOne().HasForeignKey<AppExeImage>(image => image.Id);
            // Product lists refer to their product by ProductId.
            modelBuilder.Entity<ProductBase>().HasMany(product => product.HiddenHostGroups).WithOne().HasForeignKey(hidden => hidden.ProductId);
            modelBuilder.Entity<ProductBase>().HasMany(product => product.Images).WithOne().HasForeignKey(image => image.ProductId);
            modelBuilder.Entity<ProductBase>().HasMany(product => product.Taxes).WithOne().HasForeignKey(tax => tax.ProductId);
            modelBuilder.Entity<ProductBase>().HasMany(product => product.DisallowedUserGroups).WithOne().HasForeignKey(disallowed => disallowed.ProductId);
            modelBuilder.Entity<ProductBase>().HasMany(product => product.StockTransactions).WithOne().HasForeignKey(transaction => transaction.ProductId);
            modelBuilder.Entity<ProductBase>().HasMany(product => product.UserGroupPrices).WithOne().HasForeignKey(price => price.ProductId);
            // Usage of time lines refers to the line by InvoiceLineId; a usage session to its current usage by CurrentUsageId.
            modelBuilder.Entity<InvoiceLineTime>().HasMany(line => line.Usages).WithOne().HasForeignKey(usage => usage.InvoiceLineId);
            modelBuilder.Entity<InvoiceLineTimeFixed>().HasMany(line => line.Usages).WithOne().HasForeignKey(usage => usage.InvoiceLineId);
            modelBuilder.Entity<UsageTime>().HasOne(usage => usage.InvoiceLine).WithMany().HasForeignKey(usage => usage.InvoiceLineId);
            modelBuilder.Entity<UsageTimeFixed>().HasOne(usage => usage.InvoiceLine).WithMany().HasForeignKey(usage => usage.InvoiceLineId);
            modelBuilder.Entity<UsageSession>().HasOne(session => session.CurrentUsage).WithMany().HasForeignKey(session => session.CurrentUsageId);
            // Executables refer to their default deployment, deployments and licenses are linked to executables by link rows.
            modelBuilder.Entity<Deployment>().HasMany(deployment => deployment.DefaultedAppExes).WithOne(exe => exe.DefaultDeployment).HasForeignKey(exe => exe.DefaultDeploymentId);
            modelBuilder.Entity<Deployment>().HasMany(deployment => deployment.DependentAppExes).WithOne(link => link.Deployment).HasForeignKey(link => link.DeploymentId);
            modelBuilder.Entity<License>().HasMany(license => license.AppExes).WithOne(link => link.License).HasForeignKey(link => link.LicenseId);
            // Session changes refer to their session by UserSessionId.
            modelBuilder.Entity<UserSession>().HasMany(session => session.UserSessionChanges).WithOne(change => change.UserSession).HasForeignKey(change => change.UserSessionId);
            // Day times refer to their day by PeriodDayId.
            modelBuilder.Entity<BillRatePeriodDay>().HasMany(day => day.Times).WithOne(time => time.Day).HasForeignKey(time => time.PeriodDayId);
            modelBuilder.Entity<ProductPeriodDay>().HasMany(day => day.Times).WithOne(time => time.Day).HasForeignKey(time => time.PeriodDayId);
            modelBuilder.Entity<ProductTimePeriodDay>().HasMany(day => day.Times).WithOne(time => time.Day).HasForeignKey(time => time.PeriodDayId);
            // A member rates an application once: the rating is keyed on (AppId, UserId).
            modelBuilder.Entity<AppRating>().HasKey(rating => new { rating.AppId, rating.UserId });
            // A subject value refers to the operator who opened it by OpenedBy.
            modelBuilder.Entity<SubjectValue>().HasOne(value => value.OpenedUserOperator).WithMany().HasForeignKey(value => value.OpenedBy);
        }
    }
}
