-- Stand-in procedure: a header and a copy of the company's warehouse purchase/sales rows of that
-- date under it; returns the header id.
insert into IMP_KUP_ZAKUP_SPRZEDAZ_INTER_DATA (ID_FIRMY, ID_UZYTKOWNIKA, DATA_EKSPORTU, INFO)
values (@idFirmy, @idUzytkownika, @dataEksportu, (select NAZWA || ' ' || NIP from FIRMA where ID_FIRMY = @idFirmy));
insert into IMP_KUP_ZAKUP_SPRZEDAZ_INTER (ID_DATY, ID_POZ_DOK_ROZCH, MAG_ID_DOKUMENTU_FS, MAG_ID_DOKUMENTU_FZ,
    MAG_ID_DOKUMENTU_WZ, WARTOSC_ROZCH_NETTO_ZAKUP, STATUS_KOSZTU)
    select (select max(ID_DATY) from IMP_KUP_ZAKUP_SPRZEDAZ_INTER_DATA), ID_POZ_DOK_ROZCH, MAG_ID_DOKUMENTU_FS,
        MAG_ID_DOKUMENTU_FZ, MAG_ID_DOKUMENTU_WZ, WARTOSC_ROZCH_NETTO_ZAKUP, STATUS_KOSZTU
    from MAG_ZAKUP_SPRZEDAZ_INTER where ID_FIRMY = @idFirmy and DATA = @dataEksportu;
select max(ID_DATY) from IMP_KUP_ZAKUP_SPRZEDAZ_INTER_DATA;
