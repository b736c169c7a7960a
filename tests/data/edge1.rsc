# oct/02/2026 10:14:33 by RouterOS 7.11
/system identity set name=edge1
/interface vlan
add interface=bridge name=staff vlan-id=10
/ip address
add address=10.0.0.5/30 interface=ether1 comment="to core1"
add address=192.168.10.1/24 \
    interface=bridge comment="office LAN"
/ip dns set servers=10.9.9.53
/system ntp client set enabled=yes primary-ntp=10.9.9.10
/system logging action add name=remote target=remote remote=10.9.9.20
/ip service
set telnet disabled=yes
set www disabled=yes
/ip route add dst-address=0.0.0.0/0 gateway=10.0.0.6
