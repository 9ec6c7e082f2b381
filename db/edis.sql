-- The eDIS gateway's MariaDB schema, its three procedures and sample rows for a run.
-- Loaded anew by the start command, so the settlement rows are dated from the day it runs.

DROP TABLE IF EXISTS tblEDISDetails;
CREATE TABLE tblEDISDetails (
    sRequestorId VARCHAR(20) NOT NULL,
    sRequestor VARCHAR(100) NOT NULL,
    sManagerId VARCHAR(50) NOT NULL DEFAULT '',
    sDepository VARCHAR(4) NOT NULL,
    sSuccessURL VARCHAR(255) NOT NULL,
    sFailURL VARCHAR(255) NOT NULL,
    sCMBPId VARCHAR(20) NOT NULL,
    sTradingMemberId VARCHAR(20) NOT NULL,
    sDPId VARCHAR(20) NOT NULL DEFAULT '',
    sEncryptionKey VARCHAR(255) NULL,
    sPrefExchange VARCHAR(3) NOT NULL DEFAULT '',
    sTradingMemberIdBSE VARCHAR(20) NOT NULL DEFAULT '',
    sTradingMemberIdMSE VARCHAR(20) NOT NULL DEFAULT ''
);

DROP TABLE IF EXISTS tblSettlementCalendar;
CREATE TABLE tblSettlementCalendar (
    sSettlementCycle VARCHAR(2) NOT NULL,
    cAMO CHAR(1) NOT NULL,
    dtTradingDate DATE NOT NULL,
    dtSettlementDate DATE NOT NULL,
    nSettlementNo INT NOT NULL
);

DROP TABLE IF EXISTS tblEDISRequest;
CREATE TABLE tblEDISRequest (
    nRefNum INT AUTO_INCREMENT PRIMARY KEY,
    sBrkrOrdrNo VARCHAR(20) NULL,
    sDepository VARCHAR(4) NOT NULL,
    sDPId VARCHAR(20) NOT NULL,
    sClientId VARCHAR(20) NOT NULL,
    sISIN VARCHAR(20) NULL,
    sISINName VARCHAR(255) NULL,
    nQty INT NOT NULL,
    sTransactionType VARCHAR(5) NOT NULL,
    sStatus VARCHAR(20) NOT NULL,
    sRequestor VARCHAR(100) NULL,
    sRequestorId VARCHAR(20) NULL,
    sReqRefNo VARCHAR(50) NULL,
    sChannel VARCHAR(20) NULL,
    sRequestTime VARCHAR(30) NULL,
    sOrderDtls TEXT NULL,
    sSignature TEXT NULL,
    sReqStatus VARCHAR(20) NOT NULL,
    sProductCode VARCHAR(20) NULL,
    sUserCode VARCHAR(50) NULL,
    sClientIP VARCHAR(50) NULL,
    sUserId VARCHAR(50) NULL,
    sGroupId VARCHAR(50) NULL,
    sExchange VARCHAR(3) NULL,
    dtValidity DATETIME NULL,
    sProductType VARCHAR(5) NULL,
    sReqId VARCHAR(25) NULL,
    cAMO CHAR(1) NULL,
    dtTrade DATETIME NULL,
    sSettlementNo VARCHAR(20) NULL,
    sSettlementCycle VARCHAR(2) NULL,
    dtCreated DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

DELIMITER //

-- The broker rows of the manager and the default rows (empty sManagerId); the page reads the first eight columns by position.
CREATE OR REPLACE PROCEDURE stp_WAGetEDISDetails(IN p_sManagerId VARCHAR(50))
BEGIN
    SELECT sRequestorId, sRequestor, sManagerId, sDepository, sSuccessURL, sFailURL, sCMBPId, sTradingMemberId,
           sDPId, sEncryptionKey, sPrefExchange, sTradingMemberIdBSE, sTradingMemberIdMSE
    FROM tblEDISDetails
    WHERE sManagerId = IFNULL(p_sManagerId, '') OR sManagerId = '';
END//

-- Today's settlement rows: T2, T2 after market (AMO), T1, T1 AMO.
CREATE OR REPLACE PROCEDURE stp_WAGetSettlementDetails()
BEGIN
    SELECT dtSettlementDate, dtTradingDate, nSettlementNo FROM tblSettlementCalendar WHERE dtTradingDate = CURDATE() AND sSettlementCycle = 'T2' AND cAMO = 'N';
    SELECT dtSettlementDate, dtTradingDate, nSettlementNo FROM tblSettlementCalendar WHERE dtTradingDate = CURDATE() AND sSettlementCycle = 'T2' AND cAMO = 'Y';
    SELECT dtSettlementDate, dtTradingDate, nSettlementNo FROM tblSettlementCalendar WHERE dtTradingDate = CURDATE() AND sSettlementCycle = 'T1' AND cAMO = 'N';
    SELECT dtSettlementDate, dtTradingDate, nSettlementNo FROM tblSettlementCalendar WHERE dtTradingDate = CURDATE() AND sSettlementCycle = 'T1' AND cAMO = 'Y';
END//

-- Records a request: a row for each Scrip of p_xScripDetails (ISIN, ISINName, Qty, SettlmtCycle), or the one ISIN when it is NULL.
-- Returns the recorded scrips (sISIN, sISINName, nQty, nRefNum), then the request's broker order number (BrkrOrdrno).
CREATE OR REPLACE PROCEDURE stp_WAInsertAndUpdateEDISReq(
    IN p_sDepository VARCHAR(4), IN p_sDPId VARCHAR(20), IN p_sClientId VARCHAR(20), IN p_sISIN VARCHAR(20),
    IN p_sTransactionType VARCHAR(5), IN p_sStatus VARCHAR(20), IN p_sRequestor VARCHAR(100), IN p_sRequestorId VARCHAR(20),
    IN p_sReqRefNo VARCHAR(50), IN p_nQty INT, IN p_sChannel VARCHAR(20), IN p_sRequestTime VARCHAR(30), IN p_sOrderDtls TEXT,
    IN p_sSignature TEXT, IN p_sReqStatus VARCHAR(20), IN p_sProductCode VARCHAR(20), IN p_sUserCode VARCHAR(50),
    IN p_xScripDetails TEXT, IN p_sClientIP VARCHAR(50), IN p_sUserId VARCHAR(50), IN p_sGroupId VARCHAR(50),
    IN p_sISINName VARCHAR(255), IN p_sExchange VARCHAR(3), IN p_dtValidity DATETIME, IN p_sProductType VARCHAR(5),
    IN p_sReqId VARCHAR(25), IN p_cAMO CHAR(1), IN p_dtTrade DATETIME, IN p_sSettlementNo VARCHAR(20), IN p_sSettlementCycle VARCHAR(2))
BEGIN
    DECLARE v_nCount INT DEFAULT IF(p_xScripDetails IS NULL, 1, ExtractValue(p_xScripDetails, 'count(/ScripDetails/Scrip)'));
    DECLARE v_nIndex INT DEFAULT 1;
    DECLARE v_sScrip VARCHAR(50);
    DECLARE v_sBrkrOrdrNo VARCHAR(20);
    WHILE v_nIndex <= v_nCount DO
        SET v_sScrip = CONCAT('/ScripDetails/Scrip[', v_nIndex, ']/');
        INSERT INTO tblEDISRequest (sBrkrOrdrNo, sDepository, sDPId, sClientId, sISIN, sISINName, nQty, sTransactionType, sStatus,
            sRequestor, sRequestorId, sReqRefNo, sChannel, sRequestTime, sOrderDtls, sSignature, sReqStatus, sProductCode, sUserCode,
            sClientIP, sUserId, sGroupId, sExchange, dtValidity, sProductType, sReqId, cAMO, dtTrade, sSettlementNo, sSettlementCycle)
        VALUES (v_sBrkrOrdrNo, p_sDepository, p_sDPId, p_sClientId,
            IF(p_xScripDetails IS NULL, p_sISIN, ExtractValue(p_xScripDetails, CONCAT(v_sScrip, 'ISIN'))),
            IF(p_xScripDetails IS NULL, p_sISINName, ExtractValue(p_xScripDetails, CONCAT(v_sScrip, 'ISINName'))),
            IF(p_xScripDetails IS NULL, p_nQty, ExtractValue(p_xScripDetails, CONCAT(v_sScrip, 'Qty'))),
            p_sTransactionType, p_sStatus, p_sRequestor, p_sRequestorId, p_sReqRefNo, p_sChannel, p_sRequestTime, p_sOrderDtls,
            p_sSignature, p_sReqStatus, p_sProductCode, p_sUserCode, p_sClientIP, p_sUserId, p_sGroupId, p_sExchange, p_dtValidity,
            p_sProductType, p_sReqId, p_cAMO, p_dtTrade, p_sSettlementNo,
            COALESCE(NULLIF(ExtractValue(IFNULL(p_xScripDetails, ''), CONCAT(v_sScrip, 'SettlmtCycle')), ''), p_sSettlementCycle));
        IF v_nIndex = 1 THEN
            SET v_sBrkrOrdrNo = LAST_INSERT_ID();
            UPDATE tblEDISRequest SET sBrkrOrdrNo = v_sBrkrOrdrNo WHERE nRefNum = LAST_INSERT_ID();
        END IF;
        SET v_nIndex = v_nIndex + 1;
    END WHILE;
    SELECT sISIN, sISINName, nQty, nRefNum FROM tblEDISRequest WHERE sBrkrOrdrNo = v_sBrkrOrdrNo ORDER BY nRefNum;
    SELECT v_sBrkrOrdrNo AS BrkrOrdrno;
END//

DELIMITER ;

-- Sample brokers: the default row of each depository, and manager M1's own rows (its CDSL key "cdsl-broker-m1-key",
-- stored encrypted with the key that the page decodes it with; its NSDL exchange BSE).
INSERT INTO tblEDISDetails VALUES
    ('IN300100', 'Sample Broker', '', 'CDSL', 'http://127.0.0.1:8080/edis/EDISGatewayResponse.aspx', 'http://127.0.0.1:8080/edis/EDISGatewayResponse.aspx', '1201090000000001', 'TM0001', '12010900', NULL, '', 'TMB0001', 'TMM0001'),
    ('IN300101', 'Sample Broker M1', 'M1', 'CDSL', 'http://127.0.0.1:8080/edis/EDISGatewayResponse.aspx', 'http://127.0.0.1:8080/edis/EDISGatewayResponse.aspx', '1201090000000002', 'TM0002', '12010900', 'm5W9wLqLrXNx4RREMGhAAFsxm63JYW7TH9KjYNZHiPxtWBNuPq7rKtEwhzuXSqNq', '', 'TMB0002', 'TMM0002'),
    ('IN300200', 'Sample Broker', '', 'NSDL', 'http://127.0.0.1:8080/edis/EDISNSDLResponse.aspx', 'http://127.0.0.1:8080/edis/EDISNSDLResponse.aspx', 'IN567890', 'TM0001', 'IN300200', NULL, '', 'TMB0001', 'TMM0001'),
    ('IN300201', 'Sample Broker M1', 'M1', 'NSDL', 'http://127.0.0.1:8080/edis/EDISNSDLResponse.aspx', 'http://127.0.0.1:8080/edis/EDISNSDLResponse.aspx', 'IN567891', 'TM0002', 'IN300201', NULL, 'BSE', 'TMB0002', 'TMM0002');

-- Today's settlement calendar.
INSERT INTO tblSettlementCalendar VALUES
    ('T2', 'N', CURDATE(), CURDATE() + INTERVAL 2 DAY, 2026201),
    ('T2', 'Y', CURDATE(), CURDATE() + INTERVAL 3 DAY, 2026202),
    ('T1', 'N', CURDATE(), CURDATE() + INTERVAL 1 DAY, 2026101),
    ('T1', 'Y', CURDATE(), CURDATE() + INTERVAL 2 DAY, 2026102);
