-- Stand-in for Adobe's AMT database: what install.sh loads into database.sqlite, with @root for the install root.
CREATE TABLE product_def (sapCode TEXT, productVersion TEXT, processorFamily TEXT);
CREATE TABLE product_info (sapCode TEXT, productVersion TEXT, processorFamily TEXT, name TEXT, value TEXT);

INSERT INTO product_def VALUES ('PHSP', '24.0', 'win64');
INSERT INTO product_def VALUES ('PHSP', '25.0', 'win64');
INSERT INTO product_def VALUES ('PHSPB', '24.5', 'win64');
INSERT INTO product_def VALUES ('ILST', '28.0', 'win64');
INSERT INTO product_def VALUES ('PHSP', '26.0', NULL);

INSERT INTO product_info VALUES ('PHSP', '24.0', 'win64', 'displayName', 'Photoshop 2023');
INSERT INTO product_info VALUES ('PHSP', '24.0', 'win64', 'installPath', @root || '/Adobe/Adobe Photoshop 2023');
INSERT INTO product_info VALUES ('PHSP', '24.0', 'win64', 'mainAppEXE', '[installPath]/Support Files/Photoshop.exe');
INSERT INTO product_info VALUES ('PHSP', '24.0', 'win64', 'amtConfigAppId', 'Photoshop-24.0.0-64');
INSERT INTO product_info VALUES ('PHSP', '24.0', 'win64', 'isVisible', 'true');

INSERT INTO product_info VALUES ('PHSP', '25.0', 'win64', 'displayName', 'Photoshop');
INSERT INTO product_info VALUES ('PHSP', '25.0', 'win64', 'installPath', @root || '/Adobe/Adobe Photoshop 2024');
INSERT INTO product_info VALUES ('PHSP', '25.0', 'win64', 'baseVersion', '25.0.0');
INSERT INTO product_info VALUES ('PHSP', '25.0', 'win64', 'processorLang', 'en_US');
INSERT INTO product_info VALUES ('PHSP', '25.0', 'win64', 'buildVersion', '25.0.0.37');
INSERT INTO product_info VALUES ('PHSP', '25.0', 'win64', 'amtConfigAppId', 'Photoshop-25.0.0-64');
INSERT INTO product_info VALUES ('PHSP', '25.0', 'win64', 'isVisible', 'TRUE');

INSERT INTO product_info VALUES ('PHSPB', '24.5', 'win64', 'displayName', 'Photoshop (Beta)');
INSERT INTO product_info VALUES ('PHSPB', '24.5', 'win64', 'installPath', @root || '/Adobe/Adobe Photoshop (Beta)');
INSERT INTO product_info VALUES ('PHSPB', '24.5', 'win64', 'isVisible', 'false');

INSERT INTO product_info VALUES ('ILST', '28.0', 'win64', 'displayName', 'Illustrator 2024');
INSERT INTO product_info VALUES ('ILST', '28.0', 'win64', 'installPath', @root || '/Adobe/Adobe Illustrator 2024/LanguagePacks/en_US');

INSERT INTO product_info VALUES ('PHSP', '26.0', NULL, 'displayName', 'Photoshop 2025');
