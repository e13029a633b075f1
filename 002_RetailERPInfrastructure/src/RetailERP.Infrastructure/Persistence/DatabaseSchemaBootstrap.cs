/*
 * Brings a SQL Server database up to the shape the rest of the code expects by running T-SQL
 * batches held as string constants. Each batch guards itself with OBJECT_ID, sys.columns or
 * sys.indexes checks, so it can run on every start and only acts when its object or data still
 * needs the change. EnsureLatestSchemaAsync runs the batches one at a time, awaiting each before
 * the next, so a batch can rely on columns and indexes that earlier batches added. Column
 * additions come before the backfills that read them, and moving legacy placeholder tenant ids
 * onto the default company comes after every CompanyId column exists. The two schema patch classes
 * run last with the same context and token.
 */
using Microsoft.EntityFrameworkCore;

namespace RetailERP.Infrastructure.Persistence;

/// <summary>
/// Idempotent startup DDL and data fix-up steps for SQL Server databases.
/// </summary>
public static class DatabaseSchemaBootstrap
{
    /// <summary>SQL Server idempotent ALTER TABLE batch: adds missing CompanySettings columns then CompanyId.</summary>
    internal const string EnsureCompanySettingsColumnsSql = """

        IF OBJECT_ID('dbo.CompanySettings', 'U') IS NOT NULL
        BEGIN
            IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('dbo.CompanySettings') AND name = 'BankName')
                ALTER TABLE dbo.CompanySettings ADD BankName nvarchar(200) NULL;

            IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('dbo.CompanySettings') AND name = 'BankAccountNumber')
                ALTER TABLE dbo.CompanySettings ADD BankAccountNumber nvarchar(50) NULL;

            IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('dbo.CompanySettings') AND name = 'BankReference')
                ALTER TABLE dbo.CompanySettings ADD BankReference nvarchar(200) NULL;

            IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('dbo.CompanySettings') AND name = 'InvoicePaymentTerms')
                ALTER TABLE dbo.CompanySettings ADD InvoicePaymentTerms nvarchar(500) NULL;

            IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('dbo.CompanySettings') AND name = 'InvoiceFooterText')
                ALTER TABLE dbo.CompanySettings ADD InvoiceFooterText nvarchar(2000) NULL;

            IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('dbo.CompanySettings') AND name = 'VatCapitalGoodsKeywords')
                ALTER TABLE dbo.CompanySettings ADD VatCapitalGoodsKeywords nvarchar(2000) NULL;

            IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('dbo.CompanySettings') AND name = 'VatImportedServicesKeywords')
                ALTER TABLE dbo.CompanySettings ADD VatImportedServicesKeywords nvarchar(2000) NULL;

            IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('dbo.CompanySettings') AND name = 'DwtDividendAccountCodes')
                ALTER TABLE dbo.CompanySettings ADD DwtDividendAccountCodes nvarchar(2000) NULL;

            IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('dbo.CompanySettings') AND name = 'It3bInterestAccountCodes')
                ALTER TABLE dbo.CompanySettings ADD It3bInterestAccountCodes nvarchar(2000) NULL;

            IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('dbo.CompanySettings') AND name = 'It3cRoyaltyAccountCodes')
                ALTER TABLE dbo.CompanySettings ADD It3cRoyaltyAccountCodes nvarchar(2000) NULL;

            IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('dbo.CompanySettings') AND name = 'IntercompanyAccountCodes')
                ALTER TABLE dbo.CompanySettings ADD IntercompanyAccountCodes nvarchar(2000) NULL;

            IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('dbo.CompanySettings') AND name = 'CompanyId')
            BEGIN
                ALTER TABLE dbo.CompanySettings ADD CompanyId uniqueidentifier NOT NULL
                    CONSTRAINT DF_CompanySettings_CompanyId DEFAULT '00000001-0000-0000-0000-000000000001';
            END

            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_CompanySettings_CompanyId' AND object_id = OBJECT_ID('dbo.CompanySettings'))
                CREATE UNIQUE INDEX IX_CompanySettings_CompanyId ON dbo.CompanySettings(CompanyId);
        END
        """;

    /// <summary>Stock adjustment headers/lines may predate the CompanyId tenant column.</summary>
    private const string EnsureStockAdjustmentCompanyIdSql = """

        IF OBJECT_ID('StockAdjustmentHeaders', 'U') IS NOT NULL
           AND NOT EXISTS (
               SELECT 1 FROM sys.columns
               WHERE object_id = OBJECT_ID('StockAdjustmentHeaders') AND name = 'CompanyId')
        BEGIN
            ALTER TABLE StockAdjustmentHeaders
            ADD CompanyId uniqueidentifier NOT NULL
            CONSTRAINT DF_StockAdjustmentHeaders_CompanyId DEFAULT '00000001-0000-0000-0000-000000000001';
        END

        IF OBJECT_ID('StockAdjustmentLines', 'U') IS NOT NULL
           AND NOT EXISTS (
               SELECT 1 FROM sys.columns
               WHERE object_id = OBJECT_ID('StockAdjustmentLines') AND name = 'CompanyId')
        BEGIN
            ALTER TABLE StockAdjustmentLines
            ADD CompanyId uniqueidentifier NOT NULL
            CONSTRAINT DF_StockAdjustmentLines_CompanyId DEFAULT '00000001-0000-0000-0000-000000000001';
        END
        """;

    /// <summary>Monthly owner drawings profiles (default Dr 3300 / Cr 1100) and the 3300 Owner's Drawings account.</summary>
    internal const string EnsureOwnerDrawingsProfilesSql = """

        IF OBJECT_ID('dbo.OwnerDrawingsProfiles', 'U') IS NULL
        BEGIN
            CREATE TABLE dbo.OwnerDrawingsProfiles
            (
                Id uniqueidentifier NOT NULL,
                CompanyId uniqueidentifier NOT NULL,
                OwnerLabel nvarchar(200) NOT NULL CONSTRAINT DF_OwnerDrawingsProfiles_OwnerLabel DEFAULT '',
                MonthlyAmount decimal(18,2) NOT NULL,
                DebitAccountCode nvarchar(20) NOT NULL CONSTRAINT DF_OwnerDrawingsProfiles_DebitAccountCode DEFAULT '3300',
                CreditAccountCode nvarchar(20) NOT NULL CONSTRAINT DF_OwnerDrawingsProfiles_CreditAccountCode DEFAULT '1100',
                IsActive bit NOT NULL CONSTRAINT DF_OwnerDrawingsProfiles_IsActive DEFAULT 1,
                SortOrder int NOT NULL CONSTRAINT DF_OwnerDrawingsProfiles_SortOrder DEFAULT 0,
                CreatedUtc datetime2 NOT NULL,
                UpdatedUtc datetime2 NOT NULL,
                CONSTRAINT PK_OwnerDrawingsProfiles PRIMARY KEY (Id)
            );

            CREATE INDEX IX_OwnerDrawingsProfiles_CompanyId ON dbo.OwnerDrawingsProfiles (CompanyId);
        END

        IF OBJECT_ID('dbo.Accounts', 'U') IS NOT NULL
           AND NOT EXISTS (SELECT 1 FROM dbo.Accounts WHERE Code = '3300')
        BEGIN
            INSERT INTO dbo.Accounts (Id, Code, Name, IsActive, CreatedUtc)
            VALUES (NEWID(), '3300', N'Owner''s Drawings', 1, SYSUTCDATETIME());
        END
        """;

    /// <summary>Adds the 3310/3320 directors loan accounts when missing.</summary>
    private const string EnsureDirectorLoanAccountsSql = """

        IF OBJECT_ID('dbo.Accounts', 'U') IS NOT NULL
        BEGIN
            IF NOT EXISTS (SELECT 1 FROM dbo.Accounts WHERE Code = '3310')
            BEGIN
                INSERT INTO dbo.Accounts
                    (Id, Code, Name, AccountType, IsActive, NormalBalance, AllowPosting, IsControlAccount, ParentAccountId, CreatedUtc)
                VALUES
                    (NEWID(), '3310', 'Directors Loan - Director 1', 5, 1, 1, 1, 0, NULL, GETUTCDATE());
            END

            IF NOT EXISTS (SELECT 1 FROM dbo.Accounts WHERE Code = '3320')
            BEGIN
                INSERT INTO dbo.Accounts
                    (Id, Code, Name, AccountType, IsActive, NormalBalance, AllowPosting, IsControlAccount, ParentAccountId, CreatedUtc)
                VALUES
                    (NEWID(), '3320', 'Directors Loan - Director 2', 5, 1, 1, 1, 0, NULL, GETUTCDATE());
            END
        END
        """;

    /// <summary>
    /// Adds Suppliers.PaymentTermsDays as NOT NULL with a default of 30. Because SQL Server fills a
    /// new NOT NULL column from its default, existing suppliers get 30 in the same ALTER, so this
    /// column needs no separate backfill. The batch does nothing when the Suppliers table is
    /// absent.
    /// </summary>
    internal const string EnsureSupplierPaymentTermsDaysSql = """

        IF OBJECT_ID('dbo.Suppliers', 'U') IS NOT NULL
        BEGIN
            IF NOT EXISTS (
                SELECT 1 FROM sys.columns
                WHERE object_id = OBJECT_ID('dbo.Suppliers') AND name = 'PaymentTermsDays')
            BEGIN
                ALTER TABLE dbo.Suppliers
                    ADD PaymentTermsDays int NOT NULL
                    CONSTRAINT DF_Suppliers_PaymentTermsDays DEFAULT 30;
            END
        END
        """;

    /// <summary>
    /// Adds GrvHeaders.DueDate as nullable, so existing rows get NULL. NULL is exactly what
    /// BackfillGrvDueDateSql selects on, so this batch has to run before that one.
    /// </summary>
    internal const string EnsureGrvDueDateColumnSql = """

        IF OBJECT_ID('dbo.GrvHeaders', 'U') IS NOT NULL
        BEGIN
            IF NOT EXISTS (
                SELECT 1 FROM sys.columns
                WHERE object_id = OBJECT_ID('dbo.GrvHeaders') AND name = 'DueDate')
            BEGIN
                ALTER TABLE dbo.GrvHeaders ADD DueDate datetime2 NULL;
            END
        END
        """;

    /// <summary>
    /// Fills only rows whose DueDate is still NULL, so a rerun leaves earlier values alone. The due
    /// date is the GRV date with its time dropped, plus the supplier's terms; NULLIF and ISNULL
    /// turn terms of 0 or NULL into 30. For example, a GRV dated day D at 14:30 from a supplier
    /// with 0 terms gets midnight of D plus 30 days, and one with 45 terms gets D plus 45. Because
    /// of the inner join, GRVs whose SupplierId matches no supplier keep NULL. The column checks
    /// keep this batch from failing if either earlier column batch skipped its table.
    /// </summary>
    internal const string BackfillGrvDueDateSql = """

        IF OBJECT_ID('dbo.GrvHeaders', 'U') IS NOT NULL
           AND OBJECT_ID('dbo.Suppliers', 'U') IS NOT NULL
           AND EXISTS (
                SELECT 1 FROM sys.columns
                WHERE object_id = OBJECT_ID('dbo.GrvHeaders') AND name = 'DueDate')
           AND EXISTS (
                SELECT 1 FROM sys.columns
                WHERE object_id = OBJECT_ID('dbo.Suppliers') AND name = 'PaymentTermsDays')
        BEGIN
            UPDATE h
            SET h.DueDate = DATEADD(
                    day,
                    ISNULL(NULLIF(s.PaymentTermsDays, 0), 30),
                    CAST(h.[Date] AS date))
            FROM dbo.GrvHeaders h
            INNER JOIN dbo.Suppliers s ON s.Id = h.SupplierId
            WHERE h.DueDate IS NULL;
        END
        """;

    /// <summary>
    /// Drops the two FinancialPeriods indexes that lack CompanyId and creates company-scoped
    /// replacements. The unique index lets each company hold one row per financial year and period
    /// number, so different companies can reuse the same year and period. Creating it fails if
    /// existing rows already repeat a company, year and period. The batch does not check for a
    /// CompanyId column, so FinancialPeriods must already have one. The drops come first, so the
    /// old indexes are gone before the new ones are built.
    /// </summary>
    internal const string EnsureFinancialPeriodCompanyIndexSql = """

        IF OBJECT_ID('dbo.FinancialPeriods', 'U') IS NOT NULL
        BEGIN
            IF EXISTS (
                SELECT 1 FROM sys.indexes
                WHERE name = 'IX_FinancialPeriods_FinancialYear_PeriodNumber'
                  AND object_id = OBJECT_ID('dbo.FinancialPeriods'))
                DROP INDEX IX_FinancialPeriods_FinancialYear_PeriodNumber ON dbo.FinancialPeriods;

            IF EXISTS (
                SELECT 1 FROM sys.indexes
                WHERE name = 'IX_FinancialPeriods_IsCurrent'
                  AND object_id = OBJECT_ID('dbo.FinancialPeriods'))
                DROP INDEX IX_FinancialPeriods_IsCurrent ON dbo.FinancialPeriods;

            IF NOT EXISTS (
                SELECT 1 FROM sys.indexes
                WHERE name = 'IX_FinancialPeriods_CompanyId_FinancialYear_PeriodNumber'
                  AND object_id = OBJECT_ID('dbo.FinancialPeriods'))
                CREATE UNIQUE INDEX IX_FinancialPeriods_CompanyId_FinancialYear_PeriodNumber
                    ON dbo.FinancialPeriods(CompanyId, FinancialYear, PeriodNumber);

            IF NOT EXISTS (
                SELECT 1 FROM sys.indexes
                WHERE name = 'IX_FinancialPeriods_CompanyId_IsCurrent'
                  AND object_id = OBJECT_ID('dbo.FinancialPeriods'))
                CREATE INDEX IX_FinancialPeriods_CompanyId_IsCurrent
                    ON dbo.FinancialPeriods(CompanyId, IsCurrent);
        END
        """;

    /// <summary>
    /// Creates each budget table only when it is absent; the two checks are independent. A header
    /// is unique per company and financial year, so a company can have one budget per year. A line
    /// is unique per header, account and period. Deleting a header cascades to its lines. The lines
    /// block runs second because its foreign key needs BudgetHeaders to exist. Lines also carry
    /// their own indexed CompanyId.
    /// </summary>
    internal const string EnsureBudgetTablesSql = """

        IF OBJECT_ID('dbo.BudgetHeaders', 'U') IS NULL
        BEGIN
            CREATE TABLE dbo.BudgetHeaders
            (
                Id uniqueidentifier NOT NULL,
                CompanyId uniqueidentifier NOT NULL,
                FinancialYear int NOT NULL,
                Name nvarchar(200) NOT NULL,
                Status nvarchar(20) NOT NULL,
                CreatedUtc datetime2 NOT NULL,
                UpdatedUtc datetime2 NOT NULL,
                CONSTRAINT PK_BudgetHeaders PRIMARY KEY (Id)
            );

            CREATE UNIQUE INDEX IX_BudgetHeaders_CompanyId_FinancialYear
                ON dbo.BudgetHeaders (CompanyId, FinancialYear);
        END

        IF OBJECT_ID('dbo.BudgetLines', 'U') IS NULL
        BEGIN
            CREATE TABLE dbo.BudgetLines
            (
                Id uniqueidentifier NOT NULL,
                BudgetHeaderId uniqueidentifier NOT NULL,
                AccountId uniqueidentifier NOT NULL,
                PeriodNumber int NOT NULL,
                Amount decimal(18,2) NOT NULL,
                CompanyId uniqueidentifier NOT NULL,
                CONSTRAINT PK_BudgetLines PRIMARY KEY (Id),
                CONSTRAINT FK_BudgetLines_BudgetHeaders
                    FOREIGN KEY (BudgetHeaderId) REFERENCES dbo.BudgetHeaders (Id) ON DELETE CASCADE
            );

            CREATE UNIQUE INDEX IX_BudgetLines_Header_Account_Period
                ON dbo.BudgetLines (BudgetHeaderId, AccountId, PeriodNumber);

            CREATE INDEX IX_BudgetLines_CompanyId ON dbo.BudgetLines (CompanyId);
        END
        """;

    /// <summary>
    /// Creates a table that links statement lines to journal entries, so one line can match several
    /// entries. The unique pair index prevents the same match being stored twice. The foreign key
    /// cascades deletes from BankStatementLines, which must exist when the table is created. The
    /// second block copies each non-null MatchedJournalEntryId into the table unless that pair is
    /// already there, so reruns add nothing new. COL_LENGTH returns NULL when the column is absent,
    /// and that skips the copy.
    /// </summary>
    internal const string EnsureBankStatementLineMatchesSql = """

        IF OBJECT_ID('dbo.BankStatementLineMatches', 'U') IS NULL
        BEGIN
            CREATE TABLE dbo.BankStatementLineMatches
            (
                Id uniqueidentifier NOT NULL,
                StatementLineId uniqueidentifier NOT NULL,
                JournalEntryId uniqueidentifier NOT NULL,
                CreatedUtc datetime2 NOT NULL,
                CONSTRAINT PK_BankStatementLineMatches PRIMARY KEY (Id),
                CONSTRAINT FK_BankStatementLineMatches_Lines
                    FOREIGN KEY (StatementLineId) REFERENCES dbo.BankStatementLines (Id) ON DELETE CASCADE
            );

            CREATE UNIQUE INDEX IX_BankStatementLineMatches_Line_Journal
                ON dbo.BankStatementLineMatches (StatementLineId, JournalEntryId);

            CREATE INDEX IX_BankStatementLineMatches_JournalEntryId
                ON dbo.BankStatementLineMatches (JournalEntryId);
        END

        -- Backfill single matches from legacy MatchedJournalEntryId column.
        IF OBJECT_ID('dbo.BankStatementLineMatches', 'U') IS NOT NULL
           AND OBJECT_ID('dbo.BankStatementLines', 'U') IS NOT NULL
           AND COL_LENGTH('dbo.BankStatementLines', 'MatchedJournalEntryId') IS NOT NULL
        BEGIN
            INSERT INTO dbo.BankStatementLineMatches (Id, StatementLineId, JournalEntryId, CreatedUtc)
            SELECT NEWID(), bsl.Id, bsl.MatchedJournalEntryId, SYSUTCDATETIME()
            FROM dbo.BankStatementLines bsl
            WHERE bsl.MatchedJournalEntryId IS NOT NULL
              AND NOT EXISTS (
                    SELECT 1
                    FROM dbo.BankStatementLineMatches m
                    WHERE m.StatementLineId = bsl.Id
                      AND m.JournalEntryId = bsl.MatchedJournalEntryId);
        END
        """;

    /// <summary>
    /// Companies 00000000-0000-... and 00000000-...-0001 are legacy placeholder tenant ids.
    /// Move/remove rows so the default company (00000001-...) owns real data.
    /// </summary>
    internal const string BackfillEmptyCompanyIdSql = """

        DECLARE @DefaultCompanyId uniqueidentifier = '00000001-0000-0000-0000-000000000001';
        DECLARE @LegacyZero uniqueidentifier = '00000000-0000-0000-0000-000000000000';
        DECLARE @LegacyMisassigned uniqueidentifier = '00000000-0000-0000-0000-000000000001';

        IF OBJECT_ID('dbo.FinancialPeriods', 'U') IS NOT NULL
        BEGIN
            DELETE fp
            FROM dbo.FinancialPeriods fp
            WHERE fp.CompanyId IN (@LegacyZero, @LegacyMisassigned)
              AND EXISTS (
                    SELECT 1
                    FROM dbo.FinancialPeriods keepRow
                    WHERE keepRow.CompanyId = @DefaultCompanyId
                      AND keepRow.FinancialYear = fp.FinancialYear
                      AND keepRow.PeriodNumber = fp.PeriodNumber);
        END

        IF OBJECT_ID('dbo.CompanySettings', 'U') IS NOT NULL
        BEGIN
            DELETE cs
            FROM dbo.CompanySettings cs
            WHERE cs.CompanyId IN (@LegacyZero, @LegacyMisassigned)
              AND EXISTS (
                    SELECT 1
                    FROM dbo.CompanySettings keepRow
                    WHERE keepRow.CompanyId = @DefaultCompanyId);
        END

        DECLARE @Table sysname;
        DECLARE table_cursor CURSOR LOCAL FAST_FORWARD FOR
            SELECT QUOTENAME(SCHEMA_NAME(t.schema_id)) + '.' + QUOTENAME(t.name)
            FROM sys.tables t
            INNER JOIN sys.columns c ON c.object_id = t.object_id
            WHERE c.name = 'CompanyId'
              AND t.is_ms_shipped = 0
              AND t.name NOT IN ('FinancialPeriods', 'CompanySettings', 'AppUsers');

        OPEN table_cursor;
        FETCH NEXT FROM table_cursor INTO @Table;

        WHILE @@FETCH_STATUS = 0
        BEGIN
            DECLARE @sql nvarchar(max) =
                N'UPDATE ' + @Table + N'
                  SET CompanyId = @DefaultCompanyId
                  WHERE CompanyId IN (@LegacyZero, @LegacyMisassigned);';

            EXEC sp_executesql
                @sql,
                N'@DefaultCompanyId uniqueidentifier, @LegacyZero uniqueidentifier, @LegacyMisassigned uniqueidentifier',
                @DefaultCompanyId,
                @LegacyZero,
                @LegacyMisassigned;

            FETCH NEXT FROM table_cursor INTO @Table;
        END

        CLOSE table_cursor;
        DEALLOCATE table_cursor;

        IF OBJECT_ID('dbo.FinancialPeriods', 'U') IS NOT NULL
        BEGIN
            UPDATE dbo.FinancialPeriods
            SET CompanyId = @DefaultCompanyId
            WHERE CompanyId IN (@LegacyZero, @LegacyMisassigned);
        END

        IF OBJECT_ID('dbo.CompanySettings', 'U') IS NOT NULL
        BEGIN
            UPDATE dbo.CompanySettings
            SET CompanyId = @DefaultCompanyId
            WHERE CompanyId IN (@LegacyZero, @LegacyMisassigned);
        END
        """;

    /// <summary>Adds CompanySettings.SetupCompleted so existing tenants skip the wizard after upgrade.</summary>
    internal const string EnsureSetupCompletedColumnSql = """

        IF OBJECT_ID('dbo.CompanySettings', 'U') IS NOT NULL
           AND NOT EXISTS (
                SELECT 1 FROM sys.columns
                WHERE object_id = OBJECT_ID('dbo.CompanySettings') AND name = 'SetupCompleted')
        BEGIN
            ALTER TABLE dbo.CompanySettings
            ADD SetupCompleted bit NOT NULL
                CONSTRAINT DF_CompanySettings_SetupCompleted DEFAULT 0;
        END
        """;

    /// <summary>Marks settings rows that already have a real trading name (pre-SetupCompleted tenants).</summary>
    internal const string BackfillSetupCompletedSql = """

        IF OBJECT_ID('dbo.CompanySettings', 'U') IS NOT NULL
           AND EXISTS (
                SELECT 1 FROM sys.columns
                WHERE object_id = OBJECT_ID('dbo.CompanySettings') AND name = 'SetupCompleted')
        BEGIN
            UPDATE dbo.CompanySettings
            SET SetupCompleted = 1
            WHERE SetupCompleted = 0
              AND NULLIF(LTRIM(RTRIM(TradingName)), '') IS NOT NULL
              AND UPPER(LTRIM(RTRIM(TradingName))) NOT IN ('MY COMPANY', 'COMPANY 2');
        END
        """;

    /// <summary>
    /// Adds AppUsers.CompanyId as NOT NULL with the default company id, so every existing user gets
    /// that id in the same ALTER. The data and index batches that follow check for this column and
    /// skip themselves without it, so this batch must run first.
    /// </summary>
    internal const string EnsureAppUsersCompanyIdColumnSql = """

        IF OBJECT_ID('dbo.AppUsers', 'U') IS NOT NULL
           AND NOT EXISTS (
                SELECT 1 FROM sys.columns
                WHERE object_id = OBJECT_ID('dbo.AppUsers') AND name = 'CompanyId')
        BEGIN
            ALTER TABLE dbo.AppUsers
            ADD CompanyId uniqueidentifier NOT NULL
                CONSTRAINT DF_AppUsers_CompanyId DEFAULT '00000001-0000-0000-0000-000000000001';
        END
        """;

    /// <summary>
    /// Handles AppUsers here rather than in the generic CompanyId loop because login names must
    /// stay unique per company. The batch first deletes placeholder-company users whose LoginName
    /// already exists under the default company, then moves the remaining placeholder users onto
    /// the default company. For example, "admin" under the all-zero id is deleted when "admin"
    /// exists under the default company, while a "clerk" found only under the all-zero id is moved.
    /// </summary>
    internal const string EnsureAppUsersCompanyIdDataSql = """

        IF OBJECT_ID('dbo.AppUsers', 'U') IS NOT NULL
           AND EXISTS (
                SELECT 1 FROM sys.columns
                WHERE object_id = OBJECT_ID('dbo.AppUsers') AND name = 'CompanyId')
        BEGIN
            DELETE orphanUser
            FROM dbo.AppUsers orphanUser
            WHERE orphanUser.CompanyId IN (
                    '00000000-0000-0000-0000-000000000000',
                    '00000000-0000-0000-0000-000000000001')
              AND EXISTS (
                    SELECT 1
                    FROM dbo.AppUsers keepUser
                    WHERE keepUser.CompanyId = '00000001-0000-0000-0000-000000000001'
                      AND keepUser.LoginName = orphanUser.LoginName);

            UPDATE dbo.AppUsers
            SET CompanyId = '00000001-0000-0000-0000-000000000001'
            WHERE CompanyId IN (
                '00000000-0000-0000-0000-000000000000',
                '00000000-0000-0000-0000-000000000001');
        END
        """;

    /// <summary>
    /// Replaces the login-name index with a unique index on company plus login name, so the same
    /// login can exist in different companies. The old index is dropped first. The unique create
    /// relies on the data batch above having already cleared duplicate pairs from the default
    /// company.
    /// </summary>
    internal const string EnsureAppUsersCompanyIdIndexSql = """

        IF OBJECT_ID('dbo.AppUsers', 'U') IS NOT NULL
           AND EXISTS (
                SELECT 1 FROM sys.columns
                WHERE object_id = OBJECT_ID('dbo.AppUsers') AND name = 'CompanyId')
        BEGIN
            IF EXISTS (
                SELECT 1 FROM sys.indexes
                WHERE name = 'IX_AppUsers_LoginName'
                  AND object_id = OBJECT_ID('dbo.AppUsers'))
                DROP INDEX IX_AppUsers_LoginName ON dbo.AppUsers;

            IF NOT EXISTS (
                SELECT 1 FROM sys.indexes
                WHERE name = 'IX_AppUsers_CompanyId_LoginName'
                  AND object_id = OBJECT_ID('dbo.AppUsers'))
                CREATE UNIQUE INDEX IX_AppUsers_CompanyId_LoginName
                    ON dbo.AppUsers(CompanyId, LoginName);
        END
        """;

    /// <summary>
    /// Applies the startup DDL and data fix-ups in order, then the sales order and proforma invoice schema patches.
    /// </summary>
    public static async Task EnsureLatestSchemaAsync(RetailErpDbContext db, CancellationToken cancellationToken = default)
    {
        // The batches run in the order below and are not wrapped in a transaction here. If a batch
        // throws, the later batches do not run, and the changes from earlier batches stay. This
        // first batch adds the CompanySettings columns, CompanyId and its unique index.
        await db.Database.ExecuteSqlRawAsync(EnsureCompanySettingsColumnsSql, cancellationToken).ConfigureAwait(false);
        // Adds SetupCompleted with 0 for every existing row. The backfill that sets qualifying
        // rows to 1 runs near the end, after tenant ids have been moved.
        await db.Database.ExecuteSqlRawAsync(EnsureSetupCompletedColumnSql, cancellationToken).ConfigureAwait(false);
        // Unqualified table names resolve against the connection's default schema for both the
        // OBJECT_ID checks and the ALTER statements. Each table is handled only when it exists and
        // lacks CompanyId.
        await db.Database.ExecuteSqlRawAsync(EnsureStockAdjustmentCompanyIdSql, cancellationToken).ConfigureAwait(false);
        // The 3300 account is inserted only when no Accounts row has that code, and the check does
        // not look at any company. The insert sets just Id, Code, Name, IsActive and CreatedUtc,
        // so the other Accounts columns must allow NULL or have defaults.
        await db.Database.ExecuteSqlRawAsync(EnsureOwnerDrawingsProfilesSql, cancellationToken).ConfigureAwait(false);
        // Accounts 3310 and 3320 are each inserted on their own when their code is absent, so a
        // database that has one of them gains only the other.
        await db.Database.ExecuteSqlRawAsync(EnsureDirectorLoanAccountsSql, cancellationToken).ConfigureAwait(false);
        // Supplier terms come before the GRV due-date column and its backfill, because the
        // backfill reads both.
        await db.Database.ExecuteSqlRawAsync(EnsureSupplierPaymentTermsDaysSql, cancellationToken).ConfigureAwait(false);
        await db.Database.ExecuteSqlRawAsync(EnsureGrvDueDateColumnSql, cancellationToken).ConfigureAwait(false);
        // Reads PaymentTermsDays and DueDate, which the two batches above add.
        await db.Database.ExecuteSqlRawAsync(BackfillGrvDueDateSql, cancellationToken).ConfigureAwait(false);
        // Must run before BackfillEmptyCompanyIdSql. That batch deletes placeholder periods that
        // would collide on the new unique index before it moves the rest.
        await db.Database.ExecuteSqlRawAsync(EnsureFinancialPeriodCompanyIndexSql, cancellationToken).ConfigureAwait(false);
        // Creates the budget tables with CompanyId already in place. The tenant move at the end
        // therefore reaches their rows through its CompanyId loop.
        await db.Database.ExecuteSqlRawAsync(EnsureBudgetTablesSql, cancellationToken).ConfigureAwait(false);
        // The link table needs BankStatementLines to exist before it is created.
        await db.Database.ExecuteSqlRawAsync(EnsureBankStatementLineMatchesSql, cancellationToken).ConfigureAwait(false);
        // The three AppUsers steps run in this order: add the column, dedupe and move the data,
        // then swap the index.
        await db.Database.ExecuteSqlRawAsync(EnsureAppUsersCompanyIdColumnSql, cancellationToken).ConfigureAwait(false);
        await db.Database.ExecuteSqlRawAsync(EnsureAppUsersCompanyIdDataSql, cancellationToken).ConfigureAwait(false);
        await db.Database.ExecuteSqlRawAsync(EnsureAppUsersCompanyIdIndexSql, cancellationToken).ConfigureAwait(false);
        // Runs after every CompanyId column has been added, so its loop sees all of them. It first
        // deletes placeholder FinancialPeriods rows whose year and period already exist under the
        // default company, and placeholder CompanySettings rows when a default settings row
        // exists. For example, a placeholder row for period 3 is deleted if the default company
        // has period 3, while one for period 4 is moved. It then updates every user table with a
        // CompanyId column, except those two and AppUsers, through sp_executesql with the three
        // ids as parameters. Finally it moves the remaining periods and settings rows.
        await db.Database.ExecuteSqlRawAsync(BackfillEmptyCompanyIdSql, cancellationToken).ConfigureAwait(false);
        // Runs on every start. It sets 1 on any row still at 0 whose trimmed TradingName is
        // non-blank and not one of two placeholder names, compared in upper case. For example, "
        // my company " stays 0, while "Corner Store" becomes 1. A row that later gains a real
        // trading name is therefore marked complete on the next start.
        await db.Database.ExecuteSqlRawAsync(BackfillSetupCompletedSql, cancellationToken).ConfigureAwait(false);
        // The sales order patch runs only after all raw batches have finished, using the same
        // context and cancellation token.
        await SalesOrderSchemaPatch.EnsureAsync(db, cancellationToken).ConfigureAwait(false);
        // The proforma invoice patch comes last, after the sales order patch has completed.
        await ProformaInvoiceSchemaPatch.EnsureAsync(db, cancellationToken).ConfigureAwait(false);
    }
}
