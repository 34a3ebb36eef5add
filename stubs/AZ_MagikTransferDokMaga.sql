-- Stand-in procedure: a new import transaction with the company's warehouse documents that the user
-- marked (browsers 201 to 204); returns the transaction id.
insert into IMP_TRANSAKCJA (ID_MK_ZRDANYCH, ID_UZYTKOWNIKA, ID_FIRMY) values (@rodz_wsp, @id_uzytkownika, @id_firmy);
insert into IMP_NAG_DOK (ID_TRANSAKCJI, NUMER_DOKUMENTU, RODZAJ_DOKUMENTU, ID_DOKUMENTU_ORYG)
    select (select max(ID_TRANSAKCJI) from IMP_TRANSAKCJA), NUMER, RODZAJ, ID_DOKUMENTU from MAG_DOKUMENT
    where ID_FIRMY = @id_firmy and (@pomin_zaksiegowane <> 1 or ZAKSIEGOWANY = 0) and ID_DOKUMENTU in
        (select ID_ELEMENTU from ZAZNACZENIE where ID_UZYTKOWNIKA = @id_uzytkownika and ID_BROWSERA in (201,202,203,204));
update MAG_DOKUMENT set ZAKSIEGOWANY = 1 where @ustaw_znacznik_ksiegowania = 1 and ID_DOKUMENTU in
    (select ID_DOKUMENTU_ORYG from IMP_NAG_DOK where ID_TRANSAKCJI = (select max(ID_TRANSAKCJI) from IMP_TRANSAKCJA));
select komunikat('Przeniesiono dokumentów: ' || count(*), 100) from IMP_NAG_DOK
    where ID_TRANSAKCJI = (select max(ID_TRANSAKCJI) from IMP_TRANSAKCJA);
select max(ID_TRANSAKCJI) from IMP_TRANSAKCJA;
