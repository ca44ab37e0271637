CREATE TABLE IF NOT EXISTS `Mitarbeiter` (
    `Id` INT NOT NULL,
    `Name` VARCHAR(160) NULL,
    PRIMARY KEY (`Id`)
);
